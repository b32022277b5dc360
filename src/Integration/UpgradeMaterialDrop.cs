/*
 * Builds grabbable upgrade-material objects and gives them their look. UpgradeMaterialAppearance
 * lazily creates one shared hexagonal chip mesh, one cached 11x11 pixel texture per upgrade type,
 * and one wireframe slot frame, and keeps them in static fields so every drop reuses them.
 * UpgradeMaterialDrop.SpawnMaterial hands off to MultiplayerSession when in a room; otherwise it
 * calls BuildMaterial and activates the result itself. BuildMaterial resolves game component types
 * by name, then assembles an inactive cube with either an UpgradeMaterialDrop or a SlotMaterial,
 * plus physics and Photon components, so OnEnable only applies the chip appearance after _type is
 * set.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponUpgradeStation.Integration;

/// <summary>Per-upgrade hexagonal chip mesh and procedural pixel texture.</summary>
internal static class UpgradeMaterialAppearance
{
        /// <summary>
        /// Filled on the first Apply for each type and never emptied, so each type's texture is
        /// built at most once per process.
        /// </summary>
        private static readonly Dictionary<Upgrades.UpgradeType, Texture2D> Textures = new();

        /// <summary>
        /// Types without a case here fall back to the enum member's own name.
        /// </summary>
        internal static string Name(Upgrades.UpgradeType type) => type switch
        {
                Upgrades.UpgradeType.Damage => "Damage",
                Upgrades.UpgradeType.BatteryCapacity => "Battery capacity",
                Upgrades.UpgradeType.BatteryConsumptionImmunity => "Battery conservation",
                Upgrades.UpgradeType.Electric => "Electric stun",
                Upgrades.UpgradeType.Fire => "Fire",
                Upgrades.UpgradeType.LifeSteal => "Life steal",
                _ => type.ToString()
        };

        /// <summary>
        /// Precondition: target has a MeshFilter and a MeshRenderer, or the member accesses below
        /// throw; the cube from CreatePrimitive has both.
        /// </summary>
        internal static void Apply(GameObject target, Upgrades.UpgradeType type)
        {
                var filter = target.GetComponent<MeshFilter>();
                // The chip is hexagonal on both sides (top and bottom).
                _chip ??= BuildChip();
                filter.sharedMesh = _chip;
                // On a miss the texture is built, stored and assigned to the local in one
                // expression, so the texture set below is never null.
                if (!Textures.TryGetValue(type, out var texture)) Textures.Add(type, texture = BuildTexture(type));
                var renderer = target.GetComponent<MeshRenderer>();
                var block = new MaterialPropertyBlock();
                // Reading the existing block first keeps any other per-renderer overrides. A
                // property block also leaves the shared material unchanged for every other
                // renderer.
                renderer.GetPropertyBlock(block);
                // Setting both property names lets shaders that read either one show the texture.
                block.SetTexture("_MainTex", texture);
                block.SetTexture("_BaseMap", texture);
                renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Each pattern is seven rows of seven characters separated by '/', where '#' is a white
        /// pixel. Types without a case, including LifeSteal, get the last colour and pattern.
        /// </summary>
        private static Texture2D BuildTexture(Upgrades.UpgradeType type)
        {
                var (color, bits) = type switch
                {
                        Upgrades.UpgradeType.Damage => (new Color(0.74f, 0.12f, 0.17f), ".....##/....###/...###./..###../#..#.../.##..../#.#...."),
                        Upgrades.UpgradeType.BatteryCapacity => (new Color(0.13f, 0.6f, 0.22f), "..###../.#####./.#...#./.#.#.#./.#####./.#####./.#####."),
                        Upgrades.UpgradeType.BatteryConsumptionImmunity => (new Color(0.05f, 0.59f, 0.71f), ".#####./##...##/##.#.##/.#.#.#./.#...#./..###../...#..."),
                        Upgrades.UpgradeType.Electric => (new Color(0.8f, 0.56f, 0.04f), "...###./..###../.###.../.#####./...##../..##.../..#...."),
                        Upgrades.UpgradeType.Fire => (new Color(0.9f, 0.3f, 0.06f), "...#.../...##../..###../.####.#/.######/.##.##./..###.."),
                        _ => (new Color(0.58f, 0.22f, 0.79f), ".##.##./#######/#######/.#####./..###../...#.../.......")
                };
                // rows[8 - y] flips the pattern because texture row 0 is the bottom: y = 8 reads
                // the first string row and y = 2 the last.
                var rows = bits.Split('/');
                var result = new Texture2D(11, 11, TextureFormat.RGBA32, false);
                // Point filtering keeps the 11-pixel art sharp, and clamping stops edge texels
                // bleeding across the border.
                result.filterMode = FilterMode.Point;
                result.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color[121];
                for (var y = 0; y < 11; y++)
                        for (var x = 0; x < 11; x++)
                        {
                                // Distance of the pixel centre from the texture centre, from 0 to
                                // about .45. For x = 0: |0.5/11 - .5| = .4545; for x = 5 it is 0.
                                var radialX = Mathf.Abs((x + .5f) / 11f - .5f);
                                var radialY = Mathf.Abs((y + .5f) / 11f - .5f);
                                // The slanted term follows the hexagon's angled sides. For y = 0
                                // and y = 1, radialY is .4545 and .364, both above .36, so they
                                // become stripe rows. At x = 1, y = 3: .364 + .182*.5 = .455 >
                                // .42, so that pixel is stripe too.
                                var stripe = radialY > .36f || radialX + radialY * .5f > .42f;
                                // The range checks short-circuit before indexing, so only the
                                // central 7x7 block reads the pattern, with a two-pixel border all
                                // round.
                                var symbol = x >= 2 && x <= 8 && y >= 2 && y <= 8 && rows[8 - y][x - 2] == '#';
                                // Symbol pixels are white, border pixels move 22% toward white,
                                // and the interior is darkened to 72%. The multiply also scales
                                // alpha, so the next line resets it.
                                pixels[y * 11 + x] = symbol ? Color.white : stripe ? Color.Lerp(color, Color.white, .22f) : color * .72f;
                                pixels[y * 11 + x].a = 1f;
                        }
                result.SetPixels(pixels);
                // Uploads without mipmaps and discards the CPU copy, so the texture can no longer
                // be written with SetPixels.
                result.Apply(false, true);
                return result;
        }

        /// <summary>
        /// The frame child must copy profileRenderer's material before it is replaced below. Each
        /// call adds another child, while the shell material is created once and shared.
        /// </summary>
        internal static void BuildSlotAppearance(GameObject slot)
        {
                var profileRenderer = slot.GetComponent<MeshRenderer>();
                var frame = new GameObject("White slot frame");
                frame.transform.SetParent(slot.transform, false);
                frame.layer = slot.layer;
                frame.AddComponent<MeshFilter>().sharedMesh = _slotFrame ??= BuildSlotFrame();
                frame.AddComponent<MeshRenderer>().sharedMaterial = profileRenderer.sharedMaterial;
                // The pattern match only tests the C# reference, so the extra != null also applies
                // Unity's own null check. Without the shader, the slot's own renderer is hidden
                // and only the frame shows.
                if (_slotShell == null && Shader.Find("Sprites/Default") is { } shader && shader != null)
                        _slotShell = new Material(shader) { color = new Color(1f, 1f, 1f, .28f), mainTexture = Texture2D.whiteTexture };
                if (_slotShell != null) profileRenderer.sharedMaterial = _slotShell;
                else profileRenderer.enabled = false;
        }

        /// <summary>
        /// These three caches are created on first use and shared by all drops.
        /// </summary>
        private static Mesh _chip;
        private static Mesh _slotFrame;
        private static Material _slotShell;

        /// <summary>
        /// Two nested cube outlines in unit space, with half-sizes .48 and .21, joined by one
        /// diagonal brace per corner. That is 8 braces + 12 outer + 12 inner = 32 box beams, each 8
        /// vertices and 36 indices, which gives the 256 and 1152 capacities.
        /// </summary>
        private static Mesh BuildSlotFrame()
        {
                var corners = new Vector3[8];
                var vertices = new List<Vector3>(256);
                var triangles = new List<int>(1152);
                // Two triangles for each of the six faces of the unit box formed by corners.
                var cubeTriangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
                void AddBeam(Vector3 start, Vector3 end, float width)
                {
                        var orientation = Quaternion.FromToRotation(Vector3.forward, (end - start).normalized);
                        // The box scale stretches local Z along the beam. Adding width to the
                        // length makes each beam overhang its ends by half its width: an outer
                        // edge of .96 with width .045 gets a half-length of .5025.
                        var transform = Matrix4x4.TRS((start + end) * .5f, orientation, new Vector3(width, width, (end - start).magnitude + width) * .5f);
                        var offset = vertices.Count;
                        foreach (var corner in corners) vertices.Add(transform.MultiplyPoint3x4(corner));
                        foreach (var index in cubeTriangles) triangles.Add(offset + index);
                }
                for (var index = 0; index < corners.Length; index++)
                        corners[index] = new Vector3((index & 1) == 0 ? -1 : 1, (index & 2) == 0 ? -1 : 1, (index & 4) == 0 ? -1 : 1);
                for (var corner = 0; corner < corners.Length; corner++)
                {
                        // Diagonal stroke joins each outer corner to its inner corner.
                        AddBeam(corners[corner] * .48f, corners[corner] * .21f, .025f);
                        for (var axis = 1; axis <= 4; axis <<= 1)
                        {
                                // Edges are added only toward a set bit, so each is added once
                                // from its lower corner: corner 0 adds edges to 1, 2 and 4, and
                                // corner 7 adds none.
                                if ((corner & axis) != 0) continue;
                                AddBeam(corners[corner] * .48f, corners[corner | axis] * .48f, .045f);
                                AddBeam(corners[corner] * .21f, corners[corner | axis] * .21f, .035f);
                        }
                }
                var mesh = new Mesh { name = "Slot material frame" };
                mesh.SetVertices(vertices);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                return mesh;
        }

        /// <summary>
        /// The hexagon lies in the XZ plane, one unit across, with faces at y = ±.16. That .32
        /// thickness matches the BoxCollider height set in BuildMaterial. There are 12 cap vertices
        /// plus 24 side vertices (36), and 24 + 36 = 60 indices.
        /// </summary>
        private static Mesh BuildChip()
        {
                var points = new[]
                {
                        new Vector2(-0.5f, 0.0f), new Vector2(-0.25f, 0.5f), new Vector2(0.25f, 0.5f),
                        new Vector2(0.5f, 0.0f), new Vector2(0.25f, -0.5f), new Vector2(-0.25f, -0.5f)
                };
                var vertices = new List<Vector3>(36);
                var uv = new List<Vector2>(36);
                var triangles = new List<int>(60);

                for (var side = 0; side < 2; side++)
                {
                        var y = side == 0 ? .16f : -.16f;
                        var vertex = vertices.Count;
                        foreach (var point in points)
                        {
                                vertices.Add(new Vector3(point.x, y, point.y));
                                // The bottom cap mirrors v, so the symbol reads the right way
                                // round when seen from below.
                                uv.Add(new Vector2(point.x + .5f, .5f + (side == 0 ? point.y : -point.y)));
                        }
                        for (var index = 1; index < points.Length - 1; index++)
                        {
                                triangles.Add(vertex);
                                // The fan winding is reversed on the bottom cap so its triangles
                                // face downward.
                                triangles.Add(vertex + (side == 0 ? index : index + 1));
                                triangles.Add(vertex + (side == 0 ? index + 1 : index));
                        }
                }
                for (var side = 0; side < points.Length; side++)
                {
                        var start = points[side];
                        var end = points[(side + 1) % points.Length];
                        var vertex = vertices.Count;
                        vertices.Add(new Vector3(start.x, -.16f, start.y));
                        vertices.Add(new Vector3(end.x, -.16f, end.y));
                        vertices.Add(new Vector3(end.x, .16f, end.y));
                        vertices.Add(new Vector3(start.x, .16f, start.y));
                        // Side walls all sample texel (5, 0), which is in a stripe row, so the rim
                        // takes the lightened colour.
                        for (var vertexIndex = 0; vertexIndex < 4; vertexIndex++) uv.Add(new Vector2(.5f, .05f));
                        triangles.AddRange([vertex, vertex + 1, vertex + 2, vertex, vertex + 2, vertex + 3]);
                }
                var mesh = new Mesh { name = "Hexagonal upgrade chip" };
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                return mesh;
        }
}

/// <summary>Grabbable upgrade material cube.</summary>
internal sealed class UpgradeMaterialDrop : MonoBehaviour
{
        /// <summary>
        /// Serialized so Unity's Instantiate copies the type to clones.
        /// </summary>
        [SerializeField] private Upgrades.UpgradeType _type;
        internal Upgrades.UpgradeType Type => _type;
        internal bool Banked { get; set; }
        /// <summary>
        /// BuildMaterial sets _type while the object is inactive, so this first runs with the right
        /// type. Re-enabling reapplies it cheaply from the caches.
        /// </summary>
        private void OnEnable() => UpgradeMaterialAppearance.Apply(gameObject, _type);

        /// <summary>
        /// Upgrade drops appear 0.5 units above the given point.
        /// </summary>
        internal static void Spawn(Upgrades.UpgradeType type, Vector3 position) =>
                SpawnMaterial(type, position + Vector3.up * .5f);

        /// <summary>
        /// A null type selects the slot-material branch.
        /// </summary>
        internal static SlotMaterial SpawnSlotMaterial(Vector3 position) =>
                SpawnMaterial(null, position).GetComponent<SlotMaterial>();

        /// <summary>Spawns through the multiplayer session when in a room, otherwise locally.</summary>
        internal static GameObject SpawnMaterial(Upgrades.UpgradeType? type, Vector3 position)
        {
                if (MultiplayerSession.InRoom) return MultiplayerSession.SpawnMaterial(type, position);
                var material = BuildMaterial(type, position);
                material.SetActive(true);
                return material;
        }

        /// <summary>
        /// Returns the object inactive, so the caller must activate it. Type lookups run before the
        /// cube exists, so a missing type leaves nothing behind.
        /// </summary>
        internal static GameObject BuildMaterial(Upgrades.UpgradeType? type, Vector3 position)
        {
                // Game's own phys-object layer.
                var objectLayer = LayerMask.NameToLayer("PhysGrabObject");
                // NameToLayer returns -1 for an unknown layer name.
                if (objectLayer < 0) throw new InvalidOperationException("Game layer PhysGrabObject is missing.");

                // Built inactive: nothing runs on it until every component exists.
                var viewType = RequireComponent("Photon.Pun.PhotonView");
                var transformType = RequireComponent("Photon.Pun.PhotonTransformView");
                var roomVolumeType = RequireComponent("RoomVolumeCheck");
                var colliderType = RequireComponent("PhysGrabObjectCollider");
                var impactType = RequireComponent("PhysGrabObjectImpactDetector");
                var grabType = RequireComponent("PhysGrabObject");

                // The primitive comes with the MeshFilter, MeshRenderer and BoxCollider that Apply
                // and the collider resize below rely on.
                var drop = GameObject.CreatePrimitive(PrimitiveType.Cube);
                try
                {
                drop.SetActive(false);
                drop.name = type is { } name ? $"Upgrade Material ({name})" : "Slot Material";
                drop.tag = "Phys Grab Object";
                drop.layer = objectLayer;
                drop.transform.position = position;
                // Slot materials are scaled to .2 and upgrade chips to .25.
                drop.transform.localScale = Vector3.one * (type is null ? .2f : .25f);
                if (type is { } materialType)
                {
                        drop.AddComponent<UpgradeMaterialDrop>()._type = materialType;
                        // Shrinks the collider to the chip's .32 thickness, about .08 world units
                        // at this scale.
                        drop.GetComponent<BoxCollider>().size = new(1, .32f, 1);
                }
                else
                {
                        drop.AddComponent<SlotMaterial>();
                        UpgradeMaterialAppearance.BuildSlotAppearance(drop);
                }
                drop.AddComponent<Rigidbody>();
                var view = (PhotonView)drop.AddComponent(viewType);
                var transform = drop.AddComponent(transformType);
                view.ObservedComponents = [transform];
                // Only the transform view is observed, and it is sent only when it changes.
                view.Synchronization = Photon.Pun.ViewSynchronization.UnreliableOnChange;
                drop.AddComponent(roomVolumeType);
                drop.AddComponent(colliderType);
                drop.AddComponent(impactType);
                drop.AddComponent(grabType);
                return drop;
                }
                catch
                {
                        // Destroy is deferred, and the rethrow keeps the original exception and
                        // stack.
                        UnityEngine.Object.Destroy(drop);
                        throw;
                }
        }

        /// <summary>
        /// Resolves a game type by name and requires it to derive from Component, so
        /// AddComponent(Type) accepts it.
        /// </summary>
        private static Type RequireComponent(string name)
        {
                var type = AccessTools.TypeByName(name);
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                        throw new InvalidOperationException($"Game component {name} is unavailable.");
                return type;
        }
}
