/*
 * Builds and animates one procedural wing: three chained sections, an empty tip transform and a
 * gold diamond clasp, mirrored by the sign of side. Each section takes its mesh from
 * SkyWingMeshLibrary by ID, or else builds it from three feather fans through AddFeatherFan and
 * AddFeather. Generated meshes have three submeshes (lower feathers, upper feathers and quills)
 * that line up with the three materials on each section renderer. Animate eases every joint toward
 * a target pose on each call, so the outer joints trail the shoulder. CreateBackMantleMesh reuses
 * the feather builder to make a single downward fan.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CharacterProgressionMod.Skills
{
    internal sealed class SkyWingRig
    {
        /// <summary>
        /// An empty transform under the wrist section, so it follows all three joint rotations. It
        /// has no mesh.
        /// </summary>
        public Transform Tip { get; }

        /// <summary>
        /// The sign picks the side, and a negative value builds and names the left wing. It
        /// multiplies X offsets and the Y and Z angles, so 1 and -1 give mirror images.
        /// </summary>
        private readonly int _side;
        private readonly Transform _shoulder;
        private readonly Transform _middle;
        private readonly Transform _outer;

        public SkyWingRig(Transform parent, int side, Material featherMaterial, Material highlightMaterial, Material shaftMaterial, Material goldMaterial)
        {
            _side = side;

            // Each section is parented to the one before it, so a shoulder rotation carries the
            // elbow, wrist, tip and clasp. These positions are local to that parent.
            _shoulder = CreateSection(parent, "Shoulder", side, 0, featherMaterial, highlightMaterial, shaftMaterial);
            _shoulder.localPosition = new Vector3(side * 0.08f, 0.02f, -0.02f);

            _middle = CreateSection(_shoulder, "Elbow", side, 1, featherMaterial, highlightMaterial, shaftMaterial);
            _middle.localPosition = new Vector3(side * 0.72f, 0.30f, -0.04f);

            _outer = CreateSection(_middle, "Wrist", side, 2, featherMaterial, highlightMaterial, shaftMaterial);
            _outer.localPosition = new Vector3(side * 0.80f, 0.46f, -0.05f);

            Tip = new GameObject(side < 0 ? "Left Wing Tip" : "Right Wing Tip").transform;
            Tip.SetParent(_outer, false);
            Tip.localPosition = new Vector3(side * 1.42f, 0.88f, -0.10f);

            var clasp = new GameObject("Golden Wing Clasp");
            clasp.transform.SetParent(_shoulder, false);
            clasp.transform.localPosition = new Vector3(side * 0.055f, 0.035f, -0.015f);
            clasp.transform.localScale = Vector3.one * 1.22f;
            clasp.AddComponent<MeshFilter>().sharedMesh = CreateDiamondMesh(side);
            var claspRenderer = clasp.AddComponent<MeshRenderer>();
            claspRenderer.sharedMaterial = goldMaterial;
            claspRenderer.shadowCastingMode = ShadowCastingMode.On;
        }

        public void Animate(float unfold, float flap, float bend, float pitch, float dt)
        {
            // SmoothStep clamps unfold to 0..1 and eases it, and the result is then inverted.
            // Unfold 1 gives fold 0 (open), unfold 0 gives fold 1, and unfold 0.5 gives fold 0.5.
            // At fold 1 the shoulder's Z angle adds 69 degrees to flap, while the elbow and wrist
            // bend back by 31 and 27 degrees.
            float fold = 1f - Mathf.SmoothStep(0f, 1f, unfold);
            var shoulderTarget = Quaternion.Euler(7f - pitch * 0.30f, _side * (-5f + fold * 10f), _side * (flap + fold * 69f));
            var middleTarget = Quaternion.Euler(-4f - pitch * 0.18f, _side * (-8f - fold * 7f), _side * (bend - fold * 31f));
            // The wrist adds a flutter of up to ±1.1 degrees, scaled by unfold so a folded wing
            // holds still. Adding side to the phase keeps the two wings out of step.
            var tipTarget = Quaternion.Euler(-5f + Mathf.Sin(Time.time * 6.5f + _side) * 1.10f * unfold, _side * (-11f - fold * 5f), _side * (-bend * 0.58f - fold * 27f));
            // Frame-rate independent easing uses 1 - e^(-k·dt). At dt 1/60 the shoulder (k 13)
            // covers about 19.5% of the gap each frame and the wrist (k 8) about 12.5%. A dt of 0
            // leaves the pose unchanged.
            float shoulderBlend = 1f - Mathf.Exp(-dt * 13f);
            float middleBlend = 1f - Mathf.Exp(-dt * 10f);
            float tipBlend = 1f - Mathf.Exp(-dt * 8f);
            _shoulder.localRotation = Quaternion.Slerp(_shoulder.localRotation, shoulderTarget, shoulderBlend);
            _middle.localRotation = Quaternion.Slerp(_middle.localRotation, middleTarget, middleBlend);
            _outer.localRotation = Quaternion.Slerp(_outer.localRotation, tipTarget, tipBlend);
        }

        /// <summary>
        /// The mesh ID joins a side letter, the section index and the name: side 1, section 1,
        /// "Elbow" gives "R1_Elbow". When the library returns null, the procedural mesh is built
        /// instead. The caller sets the position.
        /// </summary>
        private static Transform CreateSection(Transform parent, string name, int side, int section, Material featherMaterial, Material coverMaterial, Material shaftMaterial)
        {
            var sectionObject = new GameObject((side < 0 ? "Left " : "Right ") + name);
            sectionObject.transform.SetParent(parent, false);
            var filter = sectionObject.AddComponent<MeshFilter>();
            string meshId = (side < 0 ? "L" : "R") + section + "_" + name;
            filter.sharedMesh = SkyWingMeshLibrary.GetSection(meshId) ?? CreateFeatherSectionMesh(side, section);
            var renderer = sectionObject.AddComponent<MeshRenderer>();
            // Three materials in this order: the feather meshes fill submesh 0 (lower) and 1
            // (upper), and the quills submesh 2.
            renderer.sharedMaterials = new[] { featherMaterial, coverMaterial, shaftMaterial };
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return sectionObject.transform;
        }

        /// <summary>
        /// Each section gets three fans. The first and third go to submesh 0, the middle one to
        /// submesh 1, and every quill to submesh 2. The sections hold 36, 39 and 42 feathers, and
        /// any section other than 0 or 1 uses the wrist layout. At 30 vertices per feather, the
        /// largest section has 1260 vertices.
        /// </summary>
        private static Mesh CreateFeatherSectionMesh(int side, int section)
        {
            var vertices = new List<Vector3>();
            var lowerTriangles = new List<int>();
            var upperTriangles = new List<int>();
            var shaftTriangles = new List<int>();
            var colors = new List<Color>();

            if (section == 0)
            {
                AddFeatherFan(vertices, lowerTriangles, shaftTriangles, colors, side, section, 11, 0.70f, 0.26f, 0.38f, 0.82f, 0.30f, 0.02f, -0.010f, 0.160f, 0.125f, 0.94f);
                AddFeatherFan(vertices, upperTriangles, shaftTriangles, colors, side, section, 12, 0.47f, 0.18f, 0.44f, 0.54f, 0.12f, 0.17f, -0.055f, 0.145f, 0.105f, 0.84f);
                AddFeatherFan(vertices, lowerTriangles, shaftTriangles, colors, side, section, 13, 0.30f, 0.13f, 0.48f, 0.30f, -0.020f, 0.30f, -0.095f, 0.120f, 0.085f, 0.72f);
            }
            else if (section == 1)
            {
                AddFeatherFan(vertices, lowerTriangles, shaftTriangles, colors, side, section, 12, 0.78f, 0.30f, 0.40f, 0.65f, -0.08f, 0.015f, -0.018f, 0.160f, 0.110f, 0.96f);
                AddFeatherFan(vertices, upperTriangles, shaftTriangles, colors, side, section, 13, 0.52f, 0.20f, 0.46f, 0.42f, -0.18f, 0.18f, -0.060f, 0.140f, 0.100f, 0.84f);
                AddFeatherFan(vertices, lowerTriangles, shaftTriangles, colors, side, section, 14, 0.34f, 0.15f, 0.50f, 0.22f, -0.28f, 0.32f, -0.100f, 0.115f, 0.080f, 0.70f);
            }
            else
            {
                AddFeatherFan(vertices, lowerTriangles, shaftTriangles, colors, side, section, 13, 0.92f, 0.38f, 0.43f, 0.28f, -0.72f, 0.01f, -0.025f, 0.150f, 0.095f, 1.00f);
                AddFeatherFan(vertices, upperTriangles, shaftTriangles, colors, side, section, 14, 0.58f, 0.24f, 0.48f, 0.18f, -0.55f, 0.20f, -0.070f, 0.135f, 0.090f, 0.86f);
                AddFeatherFan(vertices, lowerTriangles, shaftTriangles, colors, side, section, 15, 0.37f, 0.17f, 0.52f, 0.05f, -0.45f, 0.35f, -0.110f, 0.110f, 0.075f, 0.72f);
            }

            var mesh = new Mesh();
            mesh.name = "Volumetric Anatomical Raven Feather Section";
            // Three submeshes match the lower, upper and quill triangle lists, so each layer takes
            // its own material from the renderer.
            mesh.subMeshCount = 3;
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(lowerTriangles, 0);
            mesh.SetTriangles(upperTriangles, 1);
            mesh.SetTriangles(shaftTriangles, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// t runs evenly from 0 to 1, with count 1 giving t 0 to avoid dividing by zero. arc =
        /// sin(tπ) swells the middle feathers. For example, at i 5 of 11 in section 0's first fan,
        /// t is 0.5 and arc is 1, so length is 0.70 + 0.13 + 0.055 = 0.885 and width is 0.1425 +
        /// 0.008 = 0.1505.
        /// </summary>
        private static void AddFeatherFan(
            List<Vector3> vertices,
            List<int> triangles,
            List<int> shaftTriangles,
            List<Color> colors,
            int side,
            int section,
            int count,
            float baseLength,
            float lengthVariation,
            float rootSpan,
            float startSweep,
            float endSweep,
            float height,
            float forwardOffset,
            float startWidth,
            float endWidth,
            float shade)
        {
            for (int i = 0; i < count; i++)
            {
                float t = count == 1 ? 0f : (float)i / (count - 1);
                float arc = Mathf.Sin(t * Mathf.PI);
                float length = baseLength + t * lengthVariation + arc * 0.055f;
                float width = Mathf.Lerp(startWidth, endWidth, t) + arc * 0.008f;
                var root = new Vector3(side * t * rootSpan, height - t * (0.105f + section * 0.012f) + arc * 0.025f, forwardOffset - t * 0.012f);
                float sweep = Mathf.Lerp(startSweep, endSweep, t);
                float droop = 0.045f + t * 0.045f + section * 0.008f;
                // Each feather points outward along X, down by the sweep (which shifts from
                // startSweep to endSweep across the fan) and toward -Z by droop.
                var direction = new Vector3(side, -sweep, -droop).normalized;
                AddFeather(vertices, triangles, shaftTriangles, colors, root, direction, length, width, shade * Mathf.Lerp(1f, 0.8f, t), 0.020f + arc * 0.008f);
            }
        }

        /// <summary>
        /// Builds one feather as a front face, a back face offset by shadowDepth, a side wall
        /// joining their outlines, and a raised quill strip along the centre into shaftTriangles.
        /// </summary>
        private static void AddFeather(List<Vector3> vertices, List<int> triangles, List<int> shaftTriangles, List<Color> colors, Vector3 root, Vector3 direction, float length, float width, float shade, float camber)
        {
            // Camber bows the vane toward -Z by camber·sin(along·π). This is zero at the root and
            // tip and full at the midpoint.
            var surfaceNormal = Vector3.back;
            var side = Vector3.Cross(direction, Vector3.forward);
            var sideVector = side.normalized * width;
            var tip = root + direction * length;

            Vector3 FeatherPoint(float along, float lateral)
            {
                return Vector3.Lerp(root, tip, along) + sideVector * lateral + surfaceNormal * (camber * Mathf.Sin(along * Mathf.PI));
            }

            // Eleven points run from the root out along the negative side to the tip, then back
            // along the positive side. The negative vane is wider (0.96 against 0.88 of width),
            // and the root is only 0.18 width across.
            Vector3[] outline =
            {
                FeatherPoint(0f, -0.09f), FeatherPoint(0.14f, -0.62f), FeatherPoint(0.36f, -0.96f), FeatherPoint(0.62f, -0.78f), FeatherPoint(0.84f, -0.38f), tip,
                FeatherPoint(0.86f, 0.31f), FeatherPoint(0.64f, 0.68f), FeatherPoint(0.38f, 0.88f), FeatherPoint(0.15f, 0.57f), FeatherPoint(0f, 0.09f)
            };
            Vector3 quillFootPosition = Vector3.Lerp(root, tip, 0.48f) + surfaceNormal * camber;
            float shadowDepth = Mathf.Clamp(width * 0.24f, 0.026f, 0.058f);

            // One color is added per vertex in the same order, because the color list must match
            // the vertex count. The front layer is the centre plus 11 outline points, so
            // sharedShadowCenter is bottomCenter + 12.
            int bottomCenter = vertices.Count;
            vertices.Add(quillFootPosition);
            vertices.AddRange(outline);
            colors.Add(new Color(shade, shade, shade, 1f));
            foreach (Vector3 point in outline) colors.Add(new Color(shade, shade, shade, 1f));

            int sharedShadowCenter = vertices.Count;
            // The back layer repeats the same 12 points moved +Z by shadowDepth (0.0361 for width
            // 0.1505, clamped to 0.026..0.058), with darker, blue-tinted colors.
            vertices.Add(quillFootPosition + Vector3.forward * shadowDepth);
            foreach (Vector3 point in outline) vertices.Add(point + Vector3.forward * shadowDepth);
            colors.Add(new Color(shade * 0.72f, shade * 0.76f, shade * 0.82f, 1f));
            foreach (Vector3 point in outline) colors.Add(new Color(shade * 0.72f, shade * 0.76f, shade * 0.82f, 1f));

            // For each outline edge, with next wrapping from 10 to 0, this adds one front and one
            // back fan triangle plus two side-wall triangles joining the edge to its back copy.
            // Indices add 1 to skip each centre vertex, which gives 44 triangles per feather.
            for (int i = 0; i < outline.Length; i++)
            {
                int next = (i + 1) % outline.Length;
                int bottomA = i + 1;
                int bottomB = next + 1;
                // When the edge winds against surfaceNormal around the centre, the two rim indices
                // swap so every front triangle shares one winding. The back triangle lists the
                // same pair in reverse so it faces the other way.
                if (Vector3.Dot(Vector3.Cross(outline[i] - quillFootPosition, outline[next] - quillFootPosition), surfaceNormal) < 0f)
                {
                    int swap = bottomA;
                    bottomA = bottomB;
                    bottomB = swap;
                }

                triangles.Add(bottomCenter);
                triangles.Add(bottomCenter + bottomA);
                triangles.Add(bottomCenter + bottomB);
                triangles.Add(sharedShadowCenter);
                triangles.Add(sharedShadowCenter + bottomB);
                triangles.Add(sharedShadowCenter + bottomA);

                int top = bottomCenter + i + 1;
                int topNext = bottomCenter + next + 1;
                int shadow = sharedShadowCenter + i + 1;
                int shadowNext = sharedShadowCenter + next + 1;
                triangles.Add(top); triangles.Add(shadow); triangles.Add(topNext);
                triangles.Add(topNext); triangles.Add(shadow); triangles.Add(shadowNext);
            }

            // The quill is three vertex pairs at 5%, 50% and 90% along the centre line. Their
            // half-width tapers to 72% and then 22%, and it is at least 0.006 at the base. They
            // are lifted toward -Z in front of the vane, the tip by only 55%, and four triangles
            // join them into a strip.
            int shaftStart = vertices.Count;
            Vector3 startShaftOffset = sideVector.normalized * Mathf.Max(0.006f, width * 0.045f);
            Vector3 middleShaftOffset = startShaftOffset * 0.72f;
            Vector3 tipShaftOffset = startShaftOffset * 0.22f;
            Vector3 shaftLift = surfaceNormal * Mathf.Max(0.008f, shadowDepth * 0.34f);
            Vector3 start = FeatherPoint(0.05f, 0f) + shaftLift;
            Vector3 middle = FeatherPoint(0.50f, 0f) + shaftLift;
            Vector3 shaftTip = FeatherPoint(0.90f, 0f) + shaftLift * 0.55f;
            vertices.Add(start - startShaftOffset);
            vertices.Add(start + startShaftOffset);
            vertices.Add(middle - middleShaftOffset);
            vertices.Add(middle + middleShaftOffset);
            vertices.Add(shaftTip - tipShaftOffset);
            vertices.Add(shaftTip + tipShaftOffset);
            for (int i = 0; i < 6; i++) colors.Add(new Color(shade * 1.18f, shade * 1.22f, shade * 1.30f, 1f));
            shaftTriangles.Add(shaftStart); shaftTriangles.Add(shaftStart + 2); shaftTriangles.Add(shaftStart + 1);
            shaftTriangles.Add(shaftStart + 1); shaftTriangles.Add(shaftStart + 2); shaftTriangles.Add(shaftStart + 3);
            shaftTriangles.Add(shaftStart + 2); shaftTriangles.Add(shaftStart + 4); shaftTriangles.Add(shaftStart + 3);
            shaftTriangles.Add(shaftStart + 3); shaftTriangles.Add(shaftStart + 4); shaftTriangles.Add(shaftStart + 5);
        }

        /// <summary>
        /// Eleven feathers fan across the back. lateral runs from -0.42 to 0.42 in steps of 0.084,
        /// and every feather points mostly down (-Y), leaning outward with lateral. The centre
        /// feather (i 5) is 0.72 long and 0.16 wide, and the two outermost are 0.50 and 0.11.
        /// </summary>
        public static Mesh CreateBackMantleMesh()
        {
            var vertices = new List<Vector3>();
            var lowerTriangles = new List<int>();
            var upperTriangles = new List<int>();
            var shaftTriangles = new List<int>();
            var colors = new List<Color>();
            for (int i = 0; i < 11; i++)
            {
                float t = i / 10f;
                float lateral = Mathf.Lerp(-0.420f, 0.420f, t);
                var root = new Vector3(lateral * 0.20f, 0.030f - Mathf.Abs(lateral) * 0.040f, -0.020f - Mathf.Abs(lateral) * 0.050f);
                var direction = new Vector3(lateral * 0.72f, -1f, -0.080f - Mathf.Abs(lateral) * 0.040f).normalized;
                // Feathers 1, 4 and 7 go to the upper submesh with shade 0.84. The other eight go
                // to the lower submesh with shade 0.70.
                var triangles = i % 3 == 1 ? upperTriangles : lowerTriangles;
                AddFeather(
                    vertices, triangles, shaftTriangles, colors, root, direction,
                    Mathf.Lerp(0.72f, 0.50f, Mathf.Abs(lateral) / 0.42f),
                    Mathf.Lerp(0.16f, 0.11f, Mathf.Abs(lateral) / 0.42f),
                    i % 3 == 1 ? 0.84f : 0.70f,
                    0.022f);
            }

            var mesh = new Mesh();
            mesh.name = "Runic Raven Layered Back Mantle";
            mesh.subMeshCount = 3;
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(lowerTriangles, 0);
            mesh.SetTriangles(upperTriangles, 1);
            mesh.SetTriangles(shaftTriangles, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh CreateDiamondMesh(int side)
        {
            var mesh = new Mesh { name = "Runic Wing Golden Clasp" };
            // Four rim points lie in the XY plane (top, outer, bottom, inner), with an apex at z
            // -0.035. The first four triangles are the sides meeting at the apex, and the last two
            // close the flat back.
            mesh.vertices = new[] { new Vector3(0f, 0.055f, 0f), new Vector3(side * 0.075f, 0f, 0f), new Vector3(0f, -0.055f, 0f), new Vector3(side * -0.075f, 0f, 0f), new Vector3(0f, 0f, -0.035f) };
            var triangles = new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 1, 0, 3, 2, 1, 3 };
            // Mirroring X reverses the winding, so the left clasp takes its triangles in reverse
            // order to keep its faces pointing outward.
            if (side < 0) System.Array.Reverse(triangles);
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
