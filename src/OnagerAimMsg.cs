/*
 * Network packet from the aiming client to the server: the onager's entity id and either a target
 * yaw (radians) and launch speed, or a fire request.
 */
using ProtoBuf;

namespace BraveRia
{
    [ProtoContract]
    public class OnagerAimMsg
    {
        [ProtoMember(1)] public long EntityId;
        [ProtoMember(2)] public float Yaw;
        [ProtoMember(3)] public float Speed;
        [ProtoMember(4)] public bool Fire;
    }
}
