using Mirror;
using UnityEngine;
using YAPYAP;

namespace WandFusion
{
    /// <summary>
    /// Поглощённая палка: прячем её, выключаем физику и держим у кончика палки-хозяина.
    /// Работает локально на каждой стороне сети.
    /// </summary>
    internal class FusedWandHider : MonoBehaviour
    {
        public uint HostNetId;

        private MeshRenderer[] _meshes;
        private SkinnedMeshRenderer[] _skinned;
        private Collider[] _colliders;
        private Rigidbody[] _bodies;

        private void Awake()
        {
            _meshes = GetComponentsInChildren<MeshRenderer>(true);
            _skinned = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            _colliders = GetComponentsInChildren<Collider>(true);
            _bodies = GetComponentsInChildren<Rigidbody>(true);
        }

        private void LateUpdate()
        {
            // Игра снова делает объект видимым и меняет его коллайдеры - перекрываем каждый кадр.
            foreach (MeshRenderer m in _meshes) if (m != null) m.enabled = false;
            foreach (SkinnedMeshRenderer m in _skinned) if (m != null) m.enabled = false;
            foreach (Collider c in _colliders) if (c != null) c.enabled = false;
            foreach (Rigidbody rb in _bodies)
            {
                if (rb == null) continue;
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }

            NetworkPuppetWandProp host = FusionNet.FindWand(HostNetId);
            if (host == null)
            {
                // Хозяин пропал - сервер удаляет и поглощённую палку.
                if (NetworkServer.active) NetworkServer.Destroy(gameObject);
                return;
            }

            // Держим поглощённую палку у кончика хозяина.
            Transform anchor = host.VFXTip != null ? host.VFXTip : host.WandTip;
            transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        }
    }
}
