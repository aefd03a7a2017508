using Mirror;

namespace WandFusion
{
    /// <summary>Просьба слить палки в руках игрока. Без полей - отправителя сервер берёт из соединения.</summary>
    public struct FuseRequestMsg : NetworkMessage
    {
    }
}
