// Stand-in of the engine's mesh and renderer types (UnityEngine): meshes hold vertices and triangles,
// renderers only an enabled flag and their materials; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Material : Object
    {
    }

    public class Mesh : Object
    {
        private Vector3[] verts = Array.Empty<Vector3>();

        public int[] triangles = Array.Empty<int>();
        public bool isReadable = true;
        public Matrix4x4[] bindposes = Array.Empty<Matrix4x4>();

        /// <summary>A copy, as the engine hands out.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
    }
}
