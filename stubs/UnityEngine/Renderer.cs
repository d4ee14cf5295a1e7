// Stand-in for the Unity engine: Renderer holds its materials and draws nothing.
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material material
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        public Material sharedMaterial
        {
            get => material;
            set => material = value;
        }

        public Material[] materials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])value.Clone();
        }

        public Material[] sharedMaterials
        {
            get => materials;
            set => materials = value;
        }
    }
}
