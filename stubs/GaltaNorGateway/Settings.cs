// Stand-in for the gateway's shared library (not part of this project): the settings of one
// gateway instance.
using System;

namespace GaltaNorGateway.Domain
{
    public class Settings
    {
        public Guid InstanceId { get; }

        public Settings(Guid instanceId)
        {
            InstanceId = instanceId;
        }
    }
}
