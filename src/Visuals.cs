using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Ziplines;

/// <summary>
///     The look of a zipline. The rope is copied from the grappling rope (or, failing that, from the
///     rope a cart is pulled by), because a rope that matches what is around it reads far better than
///     anything made here. The trolley and the fittings on the posts are built here from simple meshes
///     that wear the materials of items already in the game.
/// </summary>
internal static class Visuals
{
    internal static GameObject PullSoundPrefab
    {
        get
        {
            FindRopeAssets();
            // This can still be null after the search, because only a grapple hook or a placed
            // grapple point sets it. The cart rope fallback and the plain colour leave it unset,
            // and the null-forgiving operator only quiets the compiler.
            return s_pullSound!;
        }
    }

    /// <summary>Find the rope material, and the sound made while a grapple is being reeled in.</summary>
    private static void FindRopeAssets()
    {
        if (s_searched)
        {
            return;
        }

        if (ObjectDB.instance == null || ZNetScene.instance == null)
        {
            // The catalogues normally fill well before anything is placed, but this keeps a server
            // that is still loading from caching the absence of these instead of their contents.
            return;
        }

        // This is set before the search runs, so a search that throws or finds nothing is never
        // repeated. Later calls keep whatever was found, or the plain colour.
        s_searched = true;
        LineRenderer? rope = null;
        try
        {
            // The hook is the rope's most faithful guide: it is what the grappling rope is made of.
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null || item.GetComponent<ItemDrop>() is not { } drop || drop.m_itemData?.m_shared is not { } shared)
                {
                    continue;
                }

                rope = FromProjectile(shared.m_attack);
                rope ??= FromProjectile(shared.m_secondaryAttack);
                if (rope != null)
                {
                    break;
                }
            }

            // Failing that, the grapple rope structures placed in the world carry the same rope.
            if (rope == null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    GrapplingPoint? point = prefab.GetComponentInChildren<GrapplingPoint>(true);
                    if (point == null)
                    {
                        continue;
                    }

                    LineRenderer? line = point.GetComponent<LineRenderer>();
                    if (line != null && line.sharedMaterial != null)
                    {
                        rope = line;
                        s_pullSound = point.m_pullSound;
                        break;
                    }
                }
            }

            // A cart is pulled by a rope, too, and it is near enough the same for a zipline.
            if (rope == null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null || prefab.GetComponent<Vagon>() == null)
                    {
                        continue;
                    }

                    LineRenderer? line = prefab.GetComponentInChildren<LineRenderer>(true);
                    if (line != null && line.sharedMaterial != null)
                    {
                        rope = line;
                        break;
                    }
                }
            }

            if (rope != null)
            {
                // The material is a copy, so renaming it here never touches the material the
                // game's own rope draws with.
                s_ropeMaterial = new Material(rope.sharedMaterial)
                {
                    name = "sylero_zipline_rope",
                };
                // The texture mode and scale are copied along with the material so the rope's
                // texture repeats the way it does on the rope it came from.
                s_textureMode = rope.textureMode;
                s_textureScale = rope.textureScale;
                FileLog.Info(ZiplinesPlugin.Log, $"Zipline rope uses the look of {rope.gameObject.name}");
            }
        }
        catch (Exception ex)
        {
            ZiplinesPlugin.Log.LogWarning($"Finding a rope to copy the look from failed: {ex.Message}");
        }

        if (s_ropeMaterial == null)
        {
            // No rope was found to copy, so the rope gets a plain colour.
            Shader shader = Shader.Find("Sprites/Default");
            // Each shader in turn is tried only when the one before is missing from the build.
            if (shader == null)
            {
                shader = Shader.Find("Legacy Shaders/Diffuse");
            }

            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            s_ropeMaterial = new Material(shader) { color = new Color(0.55f, 0.42f, 0.26f) };
            // A stretched texture suits the plain material, which has no texture pattern to tile.
            s_textureMode = LineTextureMode.Stretch;
            ZiplinesPlugin.Log.LogWarning("Using a plain rope colour (no rope found in the game to copy).");
        }
    }

    /// <summary>
    ///     The line that is drawn along a thrown grapple, if this attack has one. Attacks without a
    ///     projectile have none, which is what the search of the placed structures is for.
    /// </summary>
    private static LineRenderer? FromProjectile(Attack? attack)
    {
        if (attack == null || attack.m_attackProjectile == null)
        {
            return null;
        }

        GrapplingPoint point = attack.m_attackProjectile.GetComponentInChildren<GrapplingPoint>(true);
        if (point == null)
        {
            return null;
        }

        LineRenderer? line = point.GetComponent<LineRenderer>();
        if (line == null || line.sharedMaterial == null)
        {
            return null;
        }

        // The sound is taken only from a grapple point whose line has a material, so the sound and
        // the rope come from the same place.
        s_pullSound = point.m_pullSound;
        return line;
    }

    /// <summary>Set up a rope copied from the grapple rope.</summary>
    internal static void SetupLine(LineRenderer line, float width)
    {
        FindRopeAssets();
        line.useWorldSpace = true;
        line.sharedMaterial = s_ropeMaterial;
        line.textureMode = s_textureMode;
        line.textureScale = s_textureScale;
        line.widthMultiplier = width;
        // Two cap vertices and two corner vertices round off the rope's ends and its bends.
        line.numCapVertices = 2;
        line.numCornerVertices = 2;
        // View alignment keeps the flat strip turned toward the camera, so it reads as a round
        // rope from any side.
        line.alignment = LineAlignment.View;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.startColor = Color.white;
        line.endColor = Color.white;
    }

    /// <summary>
    ///     The lines are made before the world is loaded, by which point there is no rope to copy. This
    ///     picks one up afterwards instead of leaving every rebuilt zipline wearing the placeholder.
    /// </summary>
    internal static void RefreshLine(LineRenderer? line)
    {
        if (line == null)
        {
            return;
        }

        // A line is skipped only when it already wears the found material and the search is over.
        // A line made before the world loaded, still on the placeholder, is tried again.
        if (line.sharedMaterial == s_ropeMaterial && s_searched)
        {
            return;
        }

        FindRopeAssets();
        // If the search has not run yet because the catalogues are still empty, this stays null
        // and the line is left as it is until a later call.
        if (s_ropeMaterial != null)
        {
            line.sharedMaterial = s_ropeMaterial;
            line.textureMode = s_textureMode;
            line.textureScale = s_textureScale;
        }
    }

    /// <summary>
    ///     Fits a post with a cap, a wheel to guide the rope over and coils of rope around it. The point
    ///     the rope runs out through is returned in the post's own space.
    /// </summary>
    internal static Vector3 DecoratePost(GameObject post)
    {
        Bounds bounds = LocalBounds(post);
        float top = bounds.max.y;
        // The coil radius follows the thinner side of the post, held between 0.08 and 0.35. For
        // example, extents of 0.5 and 0.12 give 0.12, and an extent of 0.02 gives 0.08.
        float radius = Mathf.Clamp(Mathf.Min(bounds.extents.x, bounds.extents.z), 0.08f, 0.35f);
        // The post's own material stands in for metal or rope when no item supplies one. If the
        // post has no material, those stay null.
        Material? wood = FirstMaterial(post);
        Material? metal = ItemMaterial("Iron", "IronScrap", "IronNails", "BronzeNails");
        Material? rope = ItemMaterial("LeatherScraps", "DeerHide", "TrollHide");
        if (metal == null)
        {
            metal = wood;
        }

        if (rope == null)
        {
            rope = wood;
        }

        var gear = new GameObject("sylero_zipline_gear")
        {
            layer = post.layer,
        };
        gear.transform.SetParent(post.transform, false);
        // The fittings sit centred on the post's footprint, at its highest point.
        gear.transform.localPosition = new Vector3(bounds.center.x, top, bounds.center.z);

        // The cap sits on the top, under the wheel.
        AddPart(gear, "cap", Box(new Vector3(0.38f, 0.05f, 0.38f)), metal!, new Vector3(0f, 0.025f, 0f), Quaternion.identity);

        // A wheel for the rope to run over, on an axle between two cheeks.
        AddPart(gear, "cheek_left", Box(new Vector3(0.035f, 0.46f, 0.3f)), metal!, new Vector3(-0.095f, 0.25f, 0f), Quaternion.identity);
        AddPart(gear, "cheek_right", Box(new Vector3(0.035f, 0.46f, 0.3f)), metal!, new Vector3(0.095f, 0.25f, 0f), Quaternion.identity);

        Quaternion athwart = Quaternion.Euler(0f, 0f, 90f);
        // A 90° turn about Z stands the torus upright, so its 0.045 tube fits inside the cheeks.
        // The cheeks' inner faces are at ±0.0775 on X.
        AddPart(gear, "wheel", Torus(0.15f, 0.045f, 28, 10), metal!, new Vector3(0f, 0.3f, 0f), athwart);
        AddPart(gear, "wheel_disc", Cylinder(0.12f, 0.03f, 20), metal!, new Vector3(0f, 0.3f, 0f), athwart);
        AddPart(gear, "axle", Cylinder(0.035f, 0.26f, 12), metal!, new Vector3(0f, 0.3f, 0f), athwart);

        // Three coils of rope around the pole, each turned a little further than the one below.
        float ringY = Mathf.Lerp(bounds.min.y, top, 0.6f) - top;
        for (var i = 0; i < 3; i++)
        {
            AddPart(
                gear,
                "coil_" + i,
                Torus(radius + 0.045f, 0.042f, 24, 8),
                rope!,
                new Vector3(0f, ringY + (i - 1) * 0.09f, 0f),
                Quaternion.Euler(0f, i * 40f, 0f));
        }

        // 0.495 is the wheel centre (0.3) plus the torus radius (0.15) plus the tube radius
        // (0.045), which puts the point at the top of the wheel where the rope leaves it.
        return gear.transform.localPosition + new Vector3(0f, 0.495f, 0f);
    }

    /// <summary>The bounds of a structure's own meshes, measured in its own space.</summary>
    private static Bounds LocalBounds(GameObject root)
    {
        Matrix4x4 toLocal = root.transform.worldToLocalMatrix;
        var any = false;
        var bounds = new Bounds();
        foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null)
            {
                continue;
            }

            // This maps mesh space into the root's space, so a child's rotation and scale are
            // counted.
            Matrix4x4 matrix = toLocal * filter.transform.localToWorldMatrix;
            Bounds b = filter.sharedMesh.bounds;
            // All eight corners are transformed, because a rotated box's outer bounds depend on
            // every corner.
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index choose the sign on X, Y and Z. Corner 5
                // (binary 101) gives +X, −Y, +Z.
                var point = b.center + Vector3.Scale(b.extents, new Vector3(((corner & 1) == 0) ? -1 : 1f, ((corner & 2) == 0) ? -1 : 1f, ((corner & 4) == 0) ? -1 : 1f));
                Vector3 local = matrix.MultiplyPoint3x4(point);
                if (!any)
                {
                    // The first point seeds the bounds. Starting from a default Bounds would
                    // always pull in the origin.
                    bounds = new Bounds(local, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }

        // With no meshes at all, this falls back to a post 0.3 wide and 4 tall whose base is at
        // the origin, so it spans Y 0 to 4.
        return any ? bounds : new Bounds(new Vector3(0f, 2f, 0f), new Vector3(0.3f, 4f, 0.3f));
    }

    private static Material? FirstMaterial(GameObject root)
    {
        foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.sharedMaterial != null)
            {
                return renderer.sharedMaterial;
            }
        }

        return null;
    }

    /// <summary>The material off the first of the named items that has one on it.</summary>
    internal static Material? ItemMaterial(params string[] names)
    {
        foreach (string name in names)
        {
            GameObject? prefab = null;
            try
            {
                prefab = PrefabManager.Instance.GetPrefab(name);
            }
            catch
            {
                // GetPrefab throws when the name is unknown rather than returning null.
                // This result is never required, so falling through to the next name is fine.
            }

            if (prefab == null)
            {
                continue;
            }

            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.sharedMaterial != null)
                {
                    return renderer.sharedMaterial;
                }
            }
        }

        return null;
    }

    private static void AddPart(GameObject parent, string name, Mesh mesh, Material material, Vector3 position, Quaternion rotation)
    {
        var part = new GameObject(name) { layer = parent.layer };
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = position;
        part.transform.localRotation = rotation;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        renderer.receiveShadows = true;
    }

    /// <summary>
    ///     The trolley that rides along the line: two wheels between side plates with a hook under them,
    ///     a strap hanging down and a bar to hold. The strap and the bar are handed back on their own so
    ///     that they can be moved separately.
    /// </summary>
    internal static GameObject MakeTrolley(out Transform strap, out Transform bar)
    {
        if (s_trolleyIron == null)
        {
            s_trolleyIron = ItemMaterial("Iron", "IronScrap", "IronNails", "BronzeNails");
        }

        if (s_trolleyWood == null)
        {
            s_trolleyWood = ItemMaterial("Wood", "FineWood", "RoundLog");
        }

        Material metal = s_trolleyIron!;
        // The bar falls back to iron when no wood item is found. Metal itself can remain null if
        // no metal item is found either.
        Material wood = s_trolleyWood != null ? s_trolleyWood : s_trolleyIron!;

        // The meshes are built once and shared by every trolley. Only the wheel is checked,
        // because all six are always made together.
        if (s_wheel == null)
        {
            s_wheel = Torus(0.055f, 0.02f, 20, 8);
            s_plate = Box(new Vector3(0.018f, 0.16f, 0.3f));
            s_hook = Box(new Vector3(0.11f, 0.03f, 0.05f));
            // The rod is one unit long and centred on its origin. Placed at −0.5, it runs from the
            // strap's origin down to −1, so scaling the strap on Y sets the strap's length
            // directly.
            s_rod = Cylinder(0.014f, 1f, 8);
            s_grip = Cylinder(0.022f, 0.62f, 12);
            s_ring = Torus(0.03f, 0.01f, 12, 6);
        }

        var body = new GameObject("sylero_zipline_trolley");
        var across = Quaternion.Euler(0f, 0f, 90f);
        AddPart(body, "wheel_front", s_wheel!, metal, new Vector3(0f, 0.065f, 0.09f), across);
        AddPart(body, "wheel_back", s_wheel!, metal, new Vector3(0f, 0.065f, -0.09f), across);

        // Side plates either side of the wheels, and a hook under them.
        AddPart(body, "plate_left", s_plate!, metal, new Vector3(-0.045f, 0.03f, 0f), Quaternion.identity);
        AddPart(body, "plate_right", s_plate!, metal, new Vector3(0.045f, 0.03f, 0f), Quaternion.identity);
        AddPart(body, "hook", s_hook!, metal, new Vector3(0f, -0.07f, 0f), Quaternion.identity);

        // The strap and the bar each get a transform of their own.
        var strapPiece = new GameObject("strap");
        strapPiece.transform.SetParent(body.transform, false);
        AddPart(strapPiece, "rod", s_rod!, metal, new Vector3(0f, -0.5f, 0f), Quaternion.identity);
        strap = strapPiece.transform;

        var barPiece = new GameObject("bar");
        barPiece.transform.SetParent(body.transform, false);
        // A 90° turn about Z lays the grip, which is built along Y, across the X axis.
        AddPart(barPiece, "grip", s_grip!, wood, Vector3.zero, Quaternion.Euler(0f, 0f, 90f));
        AddPart(barPiece, "ring", s_ring!, metal, new Vector3(0f, 0.03f, 0f), Quaternion.Euler(90f, 0f, 0f));
        bar = barPiece.transform;

        return body;
    }

    private static Mesh Finish(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tris)
    {
        var mesh = new Mesh { name = name };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetUVs(0, uv);

        // All vertex colours are white, so shaders that multiply by vertex colour show the
        // material unchanged.
        var colors = new Color[v.Count];
        for (var i = 0; i < colors.Length; i++)
        {
            colors[i] = Color.white;
        }

        mesh.colors = colors;
        mesh.SetTriangles(tris, 0);
        // Bounds are recalculated for culling. Tangents come last because they depend on the
        // normals and UVs already set.
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>A doughnut lying in the XZ plane: <paramref name="major" /> is its radius, <paramref name="minor" /> the rope's.</summary>
    internal static Mesh Torus(float major, float minor, int segments, int sides)
    {
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        // Running to segments inclusive repeats the seam ring, so the texture can wrap from 4 back
        // to 0 without smearing across one face.
        for (var i = 0; i <= segments; i++)
        {
            float a = (i / (float)segments) * Mathf.PI * 2f;
            var ring = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            for (var j = 0; j <= sides; j++)
            {
                float b = (j / (float)sides) * Mathf.PI * 2f;
                // The offset is a unit vector from the tube's centre line, so it also serves as
                // the normal.
                var offset = ring * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b);
                verts.Add((ring * major) + (offset * minor));
                norms.Add(offset);
                uvs.Add(new Vector2((i / (float)segments) * 4f, j / (float)sides));
            }
        }

        // Each ring holds sides + 1 vertices because of the repeated seam vertex.
        var row = sides + 1;
        for (var i = 0; i < segments; i++)
        {
            for (var j = 0; j < sides; j++)
            {
                var a = (i * row) + j;
                var b = ((i + 1) * row) + j;
                var c = ((i + 1) * row) + j + 1;
                var d = (i * row) + j + 1;
                // The winding order makes each quad's triangles face outward under Unity's
                // clockwise front-face rule.
                tris.Add(a);
                tris.Add(d);
                tris.Add(b);
                tris.Add(b);
                tris.Add(d);
                tris.Add(c);
            }
        }

        return Finish("sylero_torus", verts, norms, uvs, tris);
    }

    /// <summary>A capped cylinder standing along Y, centred on the origin.</summary>
    internal static Mesh Cylinder(float radius, float height, int segments)
    {
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        var half = height * 0.5f;
        for (var i = 0; i <= segments; i++)
        {
            float a = (i / (float)segments) * Mathf.PI * 2f;
            var around = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            verts.Add((around * radius) + (Vector3.down * half));
            norms.Add(around);
            uvs.Add(new Vector2(i / (float)segments, 0f));
            verts.Add((around * radius) + (Vector3.up * half));
            norms.Add(around);
            uvs.Add(new Vector2(i / (float)segments, 1f));
        }

        for (var i = 0; i < segments; i++)
        {
            var a = i * 2;
            var b = a + 1;
            var c = a + 3;
            var d = a + 2;
            tris.Add(a);
            tris.Add(b);
            tris.Add(d);
            tris.Add(d);
            tris.Add(b);
            tris.Add(c);
        }

        for (var cap = 0; cap < 2; cap++)
        {
            Vector3 normal = cap == 0 ? Vector3.down : Vector3.up;
            // The caps get their own vertices instead of sharing the side ones, so they shade flat
            // with a straight up or down normal.
            var centre = verts.Count;
            verts.Add(normal * half);
            norms.Add(normal);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (var i = 0; i <= segments; i++)
            {
                float a = (i / (float)segments) * Mathf.PI * 2f;
                var around = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                verts.Add((around * radius) + (normal * half));
                norms.Add(normal);
                uvs.Add(new Vector2(0.5f + (around.x * 0.5f), 0.5f + (around.z * 0.5f)));
            }

            for (var i = 0; i < segments; i++)
            {
                // The bottom cap is wound the opposite way to the top cap, so each one faces away
                // from the cylinder.
                if (cap == 0)
                {
                    tris.Add(centre);
                    tris.Add(centre + 1 + i);
                    tris.Add(centre + 2 + i);
                }
                else
                {
                    tris.Add(centre);
                    tris.Add(centre + 2 + i);
                    tris.Add(centre + 1 + i);
                }
            }
        }

        return Finish("sylero_cylinder", verts, norms, uvs, tris);
    }

    /// <summary>An axis-aligned box centred on the origin, with its own UVs on every face.</summary>
    internal static Mesh Box(Vector3 size)
    {
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        Vector3 half = size * 0.5f;
        Vector3[] axes =
        [
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
        ];
        foreach (Vector3 axis in axes)
        {
            // Faces on the Y axis use forward as their in-plane direction, because crossing up
            // with up would give a zero vector.
            Vector3 u = axis.y != 0 ? Vector3.forward : Vector3.up;
            Vector3 v = Vector3.Cross(axis, u);
            var start = verts.Count;
            var centre = Vector3.Scale(axis, half);
            var du = Vector3.Scale(u, half);
            var dv = Vector3.Scale(v, half);
            verts.Add(centre - du - dv);
            verts.Add(centre - du + dv);
            verts.Add(centre + du + dv);
            verts.Add(centre + du - dv);
            for (var i = 0; i < 4; i++)
            {
                norms.Add(axis);
            }

            uvs.Add(new Vector2(0f, 0f));
            uvs.Add(new Vector2(1f, 0f));
            uvs.Add(new Vector2(1f, 1f));
            uvs.Add(new Vector2(0f, 1f));
            // Both triangles wind the same way as the quad's corners, so every face points outward
            // along its axis.
            tris.Add(start);
            tris.Add(start + 2);
            tris.Add(start + 1);
            tris.Add(start);
            tris.Add(start + 3);
            tris.Add(start + 2);
        }

        return Finish("sylero_box", verts, norms, uvs, tris);
    }

    // The rope's look and the reeling sound, found once by FindRopeAssets.
    private static bool s_searched;
    private static Material? s_ropeMaterial;
    private static GameObject? s_pullSound;
    private static LineTextureMode s_textureMode = LineTextureMode.Tile;
    private static Vector2 s_textureScale = Vector2.one;

    // The materials the trolley is drawn with, copied off items already in the game the first time
    // one is built.
    private static Material? s_trolleyIron;
    private static Material? s_trolleyWood;

    private static Mesh? s_wheel;
    private static Mesh? s_plate;
    private static Mesh? s_hook;
    private static Mesh? s_rod;
    private static Mesh? s_grip;
    private static Mesh? s_ring;
}
