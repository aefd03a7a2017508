using Mirror;

namespace WandFusion
{
    /// <summary>Просьба клиента прислать все слияния, случившиеся до его подключения.</summary>
    public struct FuseSyncRequestMsg : NetworkMessage
    {
    }
}
