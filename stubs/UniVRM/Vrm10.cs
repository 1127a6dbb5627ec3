// Stands in for UniVRM (UniVRM10, UniGLTF, VRMShaders), the VRM avatar loader, over SharpGLTF.Core.
// Vrm10.LoadPathAsync / LoadBytesAsync read the glTF binary (a .vrm is one) and build a GameObject per node
// with its name, local transform and place in the hierarchy, under a root that has an Animator and a
// Vrm10Instance. glTF is right-handed: as UniVRM 1.0 does, the X axis is reversed for Unity. The
// Animator's Avatar plays each human bone with the node that the VRM humanoid extension names
// (VRMC_vrm for VRM 1.0, VRM for 0.x). Meshes, materials and the other extensions are not read.
// Bytes that are no glTF binary throw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SharpGLTF.Schema2;
using UnityEngine;
using UniGLTF;
using VRMShaders;

namespace UniVRM10
{
    public enum ControlRigGenerationOption
    {
        Generate,
    }

    public delegate void VrmMetaInformationCallback();

    // The loaded avatar's root component.
    public partial class Vrm10Instance : MonoBehaviour
    {
    }

    public static partial class Vrm10
    {
        public static async Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X, ControlRigGenerationOption controlRigGenerationOption, bool showMeshes, IAwaitCaller awaitCaller, ITextureDeserializer textureDeserializer, IMaterialDescriptorGenerator materialGenerator, VrmMetaInformationCallback vrmMetaInformationCallback, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Build(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
        }

        public static async Task<Vrm10Instance> LoadBytesAsync(byte[] bytes, bool canLoadVrm0X, ControlRigGenerationOption controlRigGenerationOption, bool showMeshes, IAwaitCaller awaitCaller)
        {
            return Build(bytes, null);
        }

        private static Vrm10Instance Build(byte[] bytes, string name)
        {
            ModelRoot model = ModelRoot.ParseGLB(new System.ArraySegment<byte>(bytes));
            Scene scene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
            var root = new GameObject(name ?? scene?.Name ?? "VRM");
            var made = new Dictionary<int, GameObject>();
            if (scene != null)
            {
                foreach (Node node in scene.VisualChildren)
                {
                    AddNode(node, root.transform, made);
                }
            }
            var avatar = new Avatar();
            foreach (var (bone, node) in HumanBones(bytes))
            {
                if (Enum.TryParse(bone, true, out HumanBodyBones id) && made.TryGetValue(node, out GameObject go))
                    avatar.humanBones[id] = go.name;
            }
            root.AddComponent<Animator>().avatar = avatar;
            return root.AddComponent<Vrm10Instance>();
        }

        // The humanoid bone map in the GLB's JSON chunk (its length at byte 12, its text from byte 20):
        // VRM 1.0 maps each bone name to { "node" }, VRM 0.x lists { "bone", "node" }.
        private static IEnumerable<(string bone, int node)> HumanBones(byte[] bytes)
        {
            JObject gltf = JObject.Parse(Encoding.UTF8.GetString(bytes, 20, BitConverter.ToInt32(bytes, 12)));
            if (gltf.SelectToken("extensions.VRMC_vrm.humanoid.humanBones") is JObject vrm1)
                return vrm1.Properties().Select(p => (p.Name, (int)p.Value["node"]));
            return gltf.SelectToken("extensions.VRM.humanoid.humanBones")?.Select(b => ((string)b["bone"], (int)b["node"]))
                ?? Enumerable.Empty<(string, int)>();
        }

        private static void AddNode(Node node, Transform parent, Dictionary<int, GameObject> made)
        {
            var go = new GameObject(node.Name ?? "node" + node.LogicalIndex);
            made[node.LogicalIndex] = go;
            go.transform.SetParent(parent, false);
            var t = node.LocalTransform.GetDecomposed();
            go.transform.localPosition = new Vector3(-t.Translation.X, t.Translation.Y, t.Translation.Z);
            go.transform.localRotation = new Quaternion(t.Rotation.X, -t.Rotation.Y, -t.Rotation.Z, t.Rotation.W);
            go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
            foreach (Node child in node.VisualChildren)
            {
                AddNode(child, go.transform, made);
            }
        }
    }
}

namespace UniGLTF
{
    public partial interface IMaterialDescriptorGenerator
    {
    }
}

namespace VRMShaders
{
    public partial interface IAwaitCaller
    {
    }

    public partial interface ITextureDeserializer
    {
    }

    // Loading here finishes in the call itself, so there is no frame to wait for.
    public partial class RuntimeOnlyAwaitCaller : IAwaitCaller
    {
    }
}
