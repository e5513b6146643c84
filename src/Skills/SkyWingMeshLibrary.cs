/*
 * Lazily builds the wing meshes from a binary resource embedded in the assembly and hands them out
 * by section name. The first GetSection call triggers a single load attempt. That load reads a
 * header, then per section the vertices, normals and triangle lists, and creates one Unity Mesh
 * per section. Any read or validation error clears every section loaded so far, so callers get
 * either the full set or null for every name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace CharacterProgressionMod.Skills
{
    internal static class SkyWingMeshLibrary
    {
        private const string ResourceSuffix = "Resources.sky_wings.raven_wings_mesh.bin";
        private const string Magic = "LSW3D2\0\0";

        /// <summary>
        /// Keys compare ordinally, so section names are case-sensitive; a repeated name in the file
        /// replaces the earlier mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Meshes =
            new Dictionary<string, Mesh>(StringComparer.Ordinal);

        private static bool _loadAttempted;

        public static Mesh GetSection(string sectionName)
        {
            EnsureLoaded();
            // Returns null for unknown names and whenever loading failed.
            return Meshes.TryGetValue(sectionName, out var mesh) ? mesh : null;
        }

        private static void EnsureLoaded()
        {
            if (_loadAttempted)
            {
                return;
            }

            // The flag is set before the attempt, so a failed load is logged once and not retried.
            _loadAttempted = true;
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The first resource name ending with the suffix wins, ignoring case, so the
                // resource's namespace prefix does not matter.
                var name = assembly.GetManifestResourceNames()
                    .FirstOrDefault(item => item.EndsWith(ResourceSuffix,
                                                StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    Logger.LogError("Embedded raven wing 3D mesh was not found.");
                    return;
                }

                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        Logger.LogError("Embedded raven wing 3D mesh could not be opened.");
                        return;
                    }

                    // BinaryReader reads little-endian values; a truncated stream throws
                    // EndOfStreamException, which the catch below handles.
                    using (var reader = new BinaryReader(stream, Encoding.UTF8, false))
                    {
                        var magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                        if (!string.Equals(magic, Magic, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("Unsupported raven wing mesh format.");
                        }

                        // The file has to declare between 1 and 16 sections.
                        var sectionCount = reader.ReadUInt32();
                        if (sectionCount == 0 || sectionCount > 16)
                        {
                            throw new InvalidDataException("Invalid raven wing section count.");
                        }

                        for (uint section = 0; section < sectionCount; section++)
                        {
                            // A one-byte length caps each section name at 255 UTF-8 bytes.
                            var nameLength = reader.ReadByte();
                            var sectionName = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                            var vertexCount = reader.ReadUInt32();
                            var submeshCount = reader.ReadUInt32();
                            // The limits bound allocation sizes before arrays are created from the
                            // counts read.
                            if (vertexCount == 0 || vertexCount > 500000 ||
                                submeshCount == 0 || submeshCount > 8)
                            {
                                throw new InvalidDataException(
                                    "Invalid mesh data for wing section '" + sectionName + "'.");
                            }

                            var vertices = new Vector3[vertexCount];
                            var normals = new Vector3[vertexCount];
                            // Each vertex is six floats: position xyz, then normal xyz.
                            for (uint vertex = 0; vertex < vertexCount; vertex++)
                            {
                                vertices[vertex] = new Vector3(reader.ReadSingle(),
                                    reader.ReadSingle(), reader.ReadSingle());
                                normals[vertex] = new Vector3(reader.ReadSingle(),
                                    reader.ReadSingle(), reader.ReadSingle());
                            }

                            var triangles = new int[submeshCount][];
                            for (uint submesh = 0; submesh < submeshCount; submesh++)
                            {
                                var indexCount = reader.ReadUInt32();
                                // An index count must be a multiple of three, since each triangle
                                // takes three indices; zero is allowed and leaves that submesh
                                // empty.
                                if (indexCount > 3000000 || indexCount % 3 != 0)
                                {
                                    throw new InvalidDataException(
                                        "Invalid triangle data for wing section '" + sectionName + "'.");
                                }

                                var values = new int[indexCount];
                                for (uint index = 0; index < indexCount; index++)
                                {
                                    var vertex = reader.ReadUInt32();
                                    // Every index is checked against vertexCount here, so the mesh
                                    // never receives an index out of range.
                                    if (vertex >= vertexCount)
                                    {
                                        throw new InvalidDataException(
                                            "Invalid vertex index in wing section '" + sectionName + "'.");
                                    }

                                    values[index] = (int)vertex;
                                }

                                triangles[submesh] = values;
                            }

                            var mesh = new Mesh
                            {
                                name = "Authored 3D Raven Wings " + sectionName,
                                indexFormat = vertexCount > 65535
                                    ? IndexFormat.UInt32 : IndexFormat.UInt16,
                                subMeshCount = (int)submeshCount,
                                hideFlags = HideFlags.HideAndDontSave
                            };
                            mesh.vertices = vertices;
                            mesh.normals = normals;
                            for (var submesh = 0; submesh < triangles.Length; submesh++)
                            {
                                // Bounds are skipped per submesh and computed once after all
                                // submeshes are set.
                                mesh.SetTriangles(triangles[submesh], submesh, false);
                            }

                            mesh.RecalculateBounds();
                            // Passing true drops the CPU-side copy after upload, so the mesh data
                            // can no longer be read from scripts.
                            mesh.UploadMeshData(true);
                            Meshes[sectionName] = mesh;
                        }

                        Logger.LogInfo(string.Format(
                            "Loaded {0} authored raven wing 3D mesh sections.", Meshes.Count));
                    }
                }
            }
            catch (Exception exception)
            {
                // Clearing discards sections that parsed before the error.
                Meshes.Clear();
                Logger.LogError("Failed to load raven wing 3D model: " + exception.Message);
            }
        }
    }
}
