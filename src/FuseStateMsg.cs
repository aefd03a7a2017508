using Mirror;

namespace WandFusion
{
    /// <summary>Сетевое сообщение о слиянии палочек.</summary>
    public struct FuseStateMsg : NetworkMessage
    {
        public uint hostWand;
        /// <summary>
        /// This id is the wand merged into hostWand.
        /// </summary>
        public uint absorbedWand;
        public bool playEffect;
    }
}
