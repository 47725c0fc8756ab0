/*
 * STAND-IN for the 3D model importer (outside code; the served importer packages carry native
 * libraries this machine's C library cannot load). It reads only what the editor's services ask of a
 * model: how many meshes it has and which local files it loads. Wavefront OBJ (with its MTL
 * materials and their texture maps) and glTF JSON (buffers and images) are understood; any other
 * format is refused with InvalidOperationException, as an importer failure would be.
 */
using System.Text.Json;

namespace Beutl.Graphics3D.Models;

internal static class ModelFileReader
{
    /// <summary>The mesh count and the model file followed by the existing local files it loads.</summary>
    public static (int MeshCount, string[] Files) Read(string path)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var files = new List<string> { Path.GetFullPath(path) };
        int meshes;
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".obj":
                // A mesh per object or group that has faces; materials come from mtllib lines.
                meshes = 0;
                bool faces = false;
                foreach (string line in File.ReadLines(path).Select(line => line.Trim()))
                {
                    if (line.StartsWith("o ") || line.StartsWith("g "))
                    {
                        meshes += faces ? 1 : 0;
                        faces = false;
                    }
                    else if (line.StartsWith("f ")) faces = true;
                    else if (line.StartsWith("mtllib ")) AddMaterials(Path.Combine(directory, line[7..].Trim()));
                }

                meshes += faces ? 1 : 0;
                break;
            case ".gltf":
                using (JsonDocument json = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    JsonElement root = json.RootElement;
                    meshes = root.TryGetProperty("meshes", out JsonElement list) ? list.GetArrayLength() : 0;
                    foreach (string key in new[] { "buffers", "images" })
                    {
                        if (!root.TryGetProperty(key, out JsonElement items)) continue;
                        foreach (JsonElement item in items.EnumerateArray())
                        {
                            if (item.TryGetProperty("uri", out JsonElement uri) && uri.GetString() is { } text && !text.StartsWith("data:"))
                                Add(Path.Combine(directory, Uri.UnescapeDataString(text)));
                        }
                    }
                }

                break;
            default:
                throw new InvalidOperationException($"The model format of '{path}' cannot be read.");
        }

        return (meshes, [.. files]);

        void AddMaterials(string material)
        {
            if (!Add(material)) return;
            foreach (string line in File.ReadLines(material).Select(line => line.Trim()))
            {
                if (line.StartsWith("map_") || line.StartsWith("bump ") || line.StartsWith("disp "))
                    Add(Path.Combine(Path.GetDirectoryName(material)!, line[(line.LastIndexOf(' ') + 1)..]));
            }
        }

        bool Add(string file)
        {
            file = Path.GetFullPath(file);
            if (!File.Exists(file) || files.Contains(file)) return false;
            files.Add(file);
            return true;
        }
    }
}
