/*
 * Shows a timed ground warning for a boss ability and a short impact flash after it resolves,
 * using line renderers and dynamic meshes placed under an owner transform. Show stores the
 * definition, geometry and server-time window, builds the hidden rig on first use and draws the
 * shape. Tick then derives progress from server time and restyles every layer each frame. When the
 * resolve time is reached, Tick hands the shape to the afterglow layers before hiding the main
 * rig. Retarget and UpdateGeometry redraw only while a telegraph is visible. The rig, meshes and
 * material live until Dispose destroys them; TryPrepare and the static TryWarmUpShader let callers
 * pay creation and shader costs ahead of time.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// Owns every GameObject, mesh and material it creates. It runs at most one telegraph and one
    /// afterglow at a time, because Show clears both before starting a new one.
    /// </summary>
    internal sealed class AbilityTelegraphPresenter : IDisposable
    {
        /// <summary>
        /// Segment count for circular shapes. A ring outline gets 64 points, and a disc mesh gets
        /// 66 vertices: the centre plus 65 rim points, since the first rim point is repeated at the
        /// end of the sweep.
        /// </summary>
        private const int CurvedSegments = 64;
        /// <summary>
        /// Used for the circle zig-zag pattern (32 points) and the cone sweep arc (33 points).
        /// </summary>
        private const int SweepSegments = 32;
        /// <summary>
        /// Vertical lifts above the geometry origin, stepped by 0.006, so the fill, progress,
        /// outline and afterglow layers never share one plane.
        /// </summary>
        private const float FillHeight = 0.006f;
        private const float ProgressHeight = 0.012f;
        private const float LineHeight = 0.018f;
        private const float AfterglowHeight = 0.024f;
        /// <summary>
        /// Length of the impact flash in server seconds. It is counted from the resolve time, not
        /// from the moment Tick notices that time has passed.
        /// </summary>
        private const double AfterglowDurationSeconds = 0.32;
        /// <summary>
        /// Static, so it is shared by all instances. Once a warm-up succeeds, later calls return
        /// early; a failed warm-up leaves it false so the next call tries again.
        /// </summary>
        private static bool _shaderWarmupSucceeded;

        private readonly Transform _owner;
        /// <summary>
        /// Show skips a telegraph when less than this many seconds remain before resolve.
        /// </summary>
        private readonly double _minimumLeadTime;
        private GameObject _root;
        private GameObject _afterglowRoot;
        private LineRenderer _primary;
        private LineRenderer _secondary;
        private LineRenderer _pattern;
        private LineRenderer _sweep;
        private LineRenderer _impact;
        private Mesh _fillMesh;
        private Mesh _progressMesh;
        private Mesh _afterglowMesh;
        private MeshRenderer _fillRenderer;
        private MeshRenderer _progressRenderer;
        private MeshRenderer _afterglowRenderer;
        /// <summary>
        /// A single block reused for every mesh renderer. It is cleared before each fill so one
        /// renderer's colour can't leak into the next.
        /// </summary>
        private MaterialPropertyBlock _propertyBlock;
        /// <summary>
        /// One material shared by all eight renderers. Mesh colours go through the property block
        /// and line colours through the start and end colours, so the material itself stays white.
        /// </summary>
        private Material _material;
        private GameObject _audioObject;
        /// <summary>
        /// Non-null only while a telegraph is visible. Hide clears it, which is why BeginAfterglow
        /// copies the colours and width it needs first.
        /// </summary>
        private BossTelegraphDefinition _definition;
        private ResolvedAbilityGeometry _geometry;
        /// <summary>
        /// Kept separate from _geometry so the flash keeps the shape that actually resolved.
        /// </summary>
        private ResolvedAbilityGeometry _afterglowGeometry;
        /// <summary>
        /// Server-time stamps in seconds. Progress is recomputed from them on every call rather
        /// than accumulated, so missed frames don't drift.
        /// </summary>
        private double _telegraphTime;
        private double _resolveTime;
        private double _afterglowStartTime;
        private double _afterglowEndTime;
        private Color _afterglowColor;
        private Color _afterglowBorderColor;
        private float _afterglowBorderWidth;
        /// <summary>
        /// Fraction of the lead window already elapsed, clamped to 0..1.
        /// </summary>
        private float _progress;
        private bool _visible;
        private bool _afterglowVisible;

        // Scratch buffers are reused so mesh rebuilds don't allocate after warm-up.
        private readonly List<Vector3> _scratchVertices = new List<Vector3>(CurvedSegments * 2 + 4);
        /// <summary>
        /// Capacities match the largest shape, the annulus: 130 vertices and 384 indices, which is
        /// 64 quads of two triangles each.
        /// </summary>
        private readonly List<int> _scratchTriangles = new List<int>(CurvedSegments * 6);
        private readonly List<Color> _scratchColors = new List<Color>(CurvedSegments * 2 + 4);

        /// <summary>
        /// Requires a non-null owner and a finite, non-negative lead time. No Unity objects are
        /// created until TryPrepare or Show runs.
        /// </summary>
        internal AbilityTelegraphPresenter(Transform owner, double minimumLeadTime)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            if (double.IsNaN(minimumLeadTime) || double.IsInfinity(minimumLeadTime) || minimumLeadTime < 0d)
                throw new ArgumentOutOfRangeException(nameof(minimumLeadTime));
            _minimumLeadTime = minimumLeadTime;
        }

        internal bool IsVisible => _visible;

        /// <summary>
        /// Builds the rig invisibly and allocates the property block; calling it again is harmless.
        /// The counts in the message match EnsureRig: 10 objects (two roots, three mesh layers,
        /// five lines), three meshes and five line renderers. If anything throws, the partly built
        /// rig is disposed so a later call starts clean.
        /// </summary>
        internal bool TryPrepare(out string diagnostic)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Captured before EnsureRig so the message can tell a fresh build from a repeated
                // call.
                bool alreadyPrepared = _root != null;
                EnsureRig();
                if (_propertyBlock == null)
                    _propertyBlock = new MaterialPropertyBlock();
                diagnostic = FormattableString.Invariant($"Telegraph presentation {(alreadyPrepared ? "already prepared" : "prepared invisibly")}: 10 objects, 3 meshes, 5 lines; {stopwatch.Elapsed.TotalMilliseconds:0.###} ms CPU.");
                return true;
            }
            catch (Exception exception)
            {
                // Disposal errors are swallowed so the message reports the original exception.
                try { Dispose(); } catch { }
                diagnostic = FormattableString.Invariant($"Telegraph preparation failed after {stopwatch.Elapsed.TotalMilliseconds:0.###} ms CPU: {exception.GetType().Name}: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true when the shader is warmed, was already warmed, or there is no graphics
        /// device. Returns false when no supported shader exists or warm-up throws. The temporary
        /// collection is destroyed in the finally block on every path that created it.
        /// </summary>
        internal static bool TryWarmUpShader(out string diagnostic)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            ShaderVariantCollection collection = null;
            try
            {
                // GraphicsDeviceType.Null means no renderer is running, as in batch or headless
                // mode, so there is nothing to compile.
                if (_shaderWarmupSucceeded || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                {
                    diagnostic = _shaderWarmupSucceeded
                        ? "Telegraph shader was already warmed."
                        : "Telegraph shader warm-up skipped: no graphics device.";
                    return true;
                }

                Shader shader = FindPresentationShader();
                if (shader == null)
                {
                    diagnostic = "Telegraph shader warm-up skipped: no supported unlit shader was found.";
                    return false;
                }

                collection = new ShaderVariantCollection
                {
                    name = "BossMakerAPI.TelegraphShaderWarmup",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // A single variant: the normal pass with no keywords, matching the single-variant
                // count reported below.
                collection.Add(new ShaderVariantCollection.ShaderVariant(shader, PassType.Normal));
                collection.WarmUp();
                _shaderWarmupSucceeded = true;
                diagnostic = FormattableString.Invariant(
                    $"Telegraph shader warm-up: '{shader.name}', {collection.variantCount} variant; {stopwatch.Elapsed.TotalMilliseconds:0.###} ms CPU.");
                return true;
            }
            catch (Exception exception)
            {
                diagnostic = FormattableString.Invariant(
                    $"Telegraph shader warm-up failed after {stopwatch.Elapsed.TotalMilliseconds:0.###} ms CPU: {exception.GetType().Name}: {exception.Message}");
                return false;
            }
            finally
            {
                if (collection != null)
                    UnityEngine.Object.Destroy(collection);
            }
        }

        /// <summary>
        /// Prefers Sprites/Default and falls back to Unlit/Color; returns null when Shader.Find
        /// locates neither.
        /// </summary>
        private static Shader FindPresentationShader()
        {
            return Shader.Find("Sprites/Default")
                   ?? Shader.Find("Unlit/Color");
        }

        /// <summary>
        /// All times are server seconds. Example: telegraph 10, resolve 12, lead 0.25. At current
        /// time 11, the check 11 &gt; 11.75 is false, so the telegraph is drawn with progress
        /// (11−10)/2 = 0.5. At current time 11.9, it is skipped.
        /// </summary>
        internal void Show(
            BossTelegraphDefinition definition,
            ResolvedAbilityGeometry geometry,
            double telegraphServerTime,
            double resolveServerTime,
            double currentServerTime)
        {
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));

            // Clearing first stops an earlier telegraph's audio and flash from overlapping the new
            // one. It also leaves nothing on screen when the checks below return early.
            Hide();
            ClearAfterglow();
            // A disabled definition, or too little lead time left, returns with everything hidden
            // and the rig untouched.
            if (!definition.Enabled || currentServerTime > resolveServerTime - _minimumLeadTime)
                return;

            EnsureRig();
            _definition = definition;
            _geometry = geometry;
            _telegraphTime = telegraphServerTime;
            _resolveTime = resolveServerTime;
            _visible = true;
            if (_root != null)
                _root.SetActive(true);

            // The 1 ms floor avoids dividing by zero when the telegraph and resolve times
            // coincide; progress then jumps straight to 0 or 1.
            double duration = Math.Max(0.001d, _resolveTime - _telegraphTime);
            _progress = Mathf.Clamp01((float)((currentServerTime - _telegraphTime) / duration));
            // Draw places the line points and meshes; UpdateTelegraphStyle then colours and sizes
            // them for the current progress.
            Draw();
            UpdateTelegraphStyle(currentServerTime);
            // Audio plays from its own unparented object at the origin, with full 3D blend. It is
            // destroyed 0.1 s after the clip ends, or earlier by Hide.
            if (definition.AudioClip != null)
            {
                _audioObject = new GameObject("BossMakerAPI.AbilityTelegraphAudio");
                _audioObject.transform.position = geometry.Origin;
                AudioSource source = _audioObject.AddComponent<AudioSource>();
                source.clip = definition.AudioClip;
                source.volume = definition.AudioVolume;
                source.spatialBlend = 1f;
                source.Play();
                UnityEngine.Object.Destroy(_audioObject, Math.Max(0.1f, definition.AudioClip.length + 0.1f));
            }
        }

        /// <summary>
        /// Delegates the new shape to the geometry's own Retarget. The call is ignored while
        /// nothing is shown.
        /// </summary>
        internal void Retarget(Vector3 targetPosition)
        {
            if (!_visible)
                return;
            _geometry = _geometry.Retarget(targetPosition);
            Draw();
        }

        internal void UpdateGeometry(ResolvedAbilityGeometry geometry)
        {
            if (!_visible)
                return;
            _geometry = geometry;
            Draw();
        }

        /// <summary>
        /// The afterglow advances first, so a flash keeps animating and expires even when no
        /// telegraph is visible. BeginAfterglow must run before Hide, because Hide clears
        /// _definition, which BeginAfterglow reads.
        /// </summary>
        internal void Tick(double currentServerTime)
        {
            TickAfterglow(currentServerTime);
            if (!_visible || _definition == null)
                return;
            if (currentServerTime >= _resolveTime)
            {
                BeginAfterglow(currentServerTime);
                Hide();
                return;
            }

            double duration = Math.Max(0.001d, _resolveTime - _telegraphTime);
            _progress = Mathf.Clamp01((float)((currentServerTime - _telegraphTime) / duration));
            UpdateTelegraphStyle(currentServerTime);
        }

        /// <summary>
        /// Only deactivates the root and stops the sound. The rig is kept for reuse, and the
        /// afterglow is left running.
        /// </summary>
        internal void Hide()
        {
            _visible = false;
            _definition = null;
            if (_root != null)
                _root.SetActive(false);
            if (_audioObject != null)
            {
                AudioSource source = _audioObject.GetComponent<AudioSource>();
                if (source != null)
                    source.Stop();
                UnityEngine.Object.Destroy(_audioObject);
                _audioObject = null;
            }
        }

        /// <summary>
        /// Builds the rig once. Both roots start inactive so nothing renders before Show. Sorting
        /// orders stack the layers: fill −2, progress −1, primary 1, secondary 2, sweep 3, pattern
        /// 4, impact fill 5, impact edge 6.
        /// </summary>
        private void EnsureRig()
        {
            if (_root != null)
                return;

            _root = new GameObject("BossMakerAPI.AbilityTelegraph");
            _root.SetActive(false);
            // Parenting with worldPositionStays false keeps the root at the owner's origin. The
            // lines use world space and ignore it, while the meshes are converted into this root's
            // local space by ToLocal.
            _root.transform.SetParent(_owner, false);
            // The material must exist before the layers are created so that each one receives it.
            // If no shader is found, the renderers get no material.
            EnsureMaterial();
            _fillRenderer = CreateMeshLayer("DangerFill", _root.transform, out _fillMesh, -2);
            _progressRenderer = CreateMeshLayer("ResolveProgress", _root.transform, out _progressMesh, -1);
            _primary = CreateLine("Primary", _root.transform, 1);
            _secondary = CreateLine("Secondary", _root.transform, 2);
            _pattern = CreateLine("ColorBlindPattern", _root.transform, 4);
            _sweep = CreateLine("ResolveSweep", _root.transform, 3);

            _afterglowRoot = new GameObject("BossMakerAPI.AbilityImpactAfterglow");
            _afterglowRoot.SetActive(false);
            _afterglowRoot.transform.SetParent(_owner, false);
            _afterglowRenderer = CreateMeshLayer("ImpactFill", _afterglowRoot.transform, out _afterglowMesh, 5);
            _impact = CreateLine("ImpactEdge", _afterglowRoot.transform, 6);
            _afterglowRoot.SetActive(false);
        }

        /// <summary>
        /// Each property is set only when the shader exposes it, so the same code configures either
        /// fallback shader. Transparent queue, alpha blend, no depth write and no culling let the
        /// flat layers overlap and show from both sides.
        /// </summary>
        private void EnsureMaterial()
        {
            if (_material != null)
                return;
            Shader shader = FindPresentationShader();
            if (shader == null)
                return;
            _material = new Material(shader)
            {
                name = "BossMakerAPI.TelegraphMaterial"
            };
            if (_material.HasProperty("_Color"))
                _material.SetColor("_Color", Color.white);
            if (_material.HasProperty("_BaseColor"))
                _material.SetColor("_BaseColor", Color.white);
            // Transparent alpha blending without depth writes.
            if (_material.HasProperty("_Surface"))
                _material.SetFloat("_Surface", 1f);
            if (_material.HasProperty("_SrcBlend"))
                _material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (_material.HasProperty("_DstBlend"))
                _material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            if (_material.HasProperty("_ZWrite"))
                _material.SetFloat("_ZWrite", 0f);
            if (_material.HasProperty("_Cull"))
                _material.SetFloat("_Cull", (float)CullMode.Off);
            _material.SetOverrideTag("RenderType", "Transparent");
            _material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _material.renderQueue = (int)RenderQueue.Transparent;
        }

        /// <summary>
        /// Returns the renderer and hands back the mesh through the out parameter. MarkDynamic
        /// suits meshes that are rebuilt on every Tick.
        /// </summary>
        private MeshRenderer CreateMeshLayer(
            string name,
            Transform parent,
            out Mesh mesh,
            int sortingOrder)
        {
            GameObject layer = new GameObject(name);
            layer.transform.SetParent(parent, false);
            MeshFilter filter = layer.AddComponent<MeshFilter>();
            MeshRenderer renderer = layer.AddComponent<MeshRenderer>();
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.sortingOrder = sortingOrder;
            if (_material != null)
                renderer.sharedMaterial = _material;

            mesh = new Mesh
            {
                name = "BossMakerAPI." + name
            };
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            return renderer;
        }

        /// <summary>
        /// Starts with zero points, so nothing draws until a Draw method fills it. World space
        /// means the points are the geometry's world coordinates.
        /// </summary>
        private LineRenderer CreateLine(string name, Transform parent, int sortingOrder)
        {
            GameObject lineObject = new GameObject(name);
            lineObject.transform.SetParent(parent, false);
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.positionCount = 0;
            line.useWorldSpace = true;
            line.receiveShadows = false;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.sortingOrder = sortingOrder;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            if (_material != null)
                line.sharedMaterial = _material;
            return line;
        }

        /// <summary>
        /// The guard on _primary and _secondary turns this into a no-op before the rig exists or
        /// after Dispose. The Circle inner ring sits 0.12 inside the edge with a 0.05 floor: radius
        /// 3 gives 2.88, and radius 0.1 gives 0.05.
        /// </summary>
        private void Draw()
        {
            if (_primary == null || _secondary == null)
                return;
            if (_fillMesh != null && _root != null)
                BuildAreaMesh(_fillMesh, _root.transform, _geometry, 1f, 1f, FillHeight);
            DrawProgress();

            switch (_geometry.Kind)
            {
                case BossAbilityGeometryKind.Circle:
                    DrawRing(_primary, _geometry.Origin, _geometry.Primary, LineHeight);
                    DrawRing(_secondary, _geometry.Origin, Math.Max(0.05f, _geometry.Primary - 0.12f), 0.02f);
                    break;
                case BossAbilityGeometryKind.Ring:
                    DrawRing(_primary, _geometry.Origin, _geometry.Primary, LineHeight);
                    DrawRing(_secondary, _geometry.Origin, _geometry.Secondary, 0.02f);
                    break;
                case BossAbilityGeometryKind.Line:
                    DrawRectangle(_primary, _geometry.Origin, _geometry.Direction, _geometry.Primary, _geometry.Secondary, LineHeight);
                    DrawCenterLine(_secondary, _geometry.Origin, _geometry.Direction, _geometry.Primary, 0.02f);
                    break;
                case BossAbilityGeometryKind.Cone:
                    DrawCone(_primary, _geometry.Origin, _geometry.Direction, _geometry.Primary, _geometry.Secondary, LineHeight);
                    DrawCenterLine(_secondary, _geometry.Origin, _geometry.Direction, _geometry.Primary, 0.02f);
                    break;
            }

            if (_pattern != null)
            {
                // The pattern is shown only when the definition asks for it; with no definition it
                // stays off.
                _pattern.enabled = _definition?.UseColorBlindPattern ?? false;
                if (_pattern.enabled)
                    DrawAccessibilityPattern(_pattern, _geometry);
            }
            DrawSweep();
        }

        /// <summary>
        /// Draws an open zig-zag between two bands of the shape. For a circle the angle step is
        /// 2π/31, so the last point lands back on the first angle; radius 3 gives an inner band of
        /// 2.16. A line alternates ±0.42 of the width along its length, so width 2 gives ±0.84. A
        /// cone alternates between 35 % and 92 % of its radius across the arc.
        /// </summary>
        private static void DrawAccessibilityPattern(LineRenderer line, ResolvedAbilityGeometry geometry)
        {
            line.loop = false;
            switch (geometry.Kind)
            {
                case BossAbilityGeometryKind.Circle:
                case BossAbilityGeometryKind.Ring:
                    {
                        float outer = geometry.Primary;
                        float inner = geometry.Kind == BossAbilityGeometryKind.Ring
                            ? geometry.Secondary
                            : geometry.Primary * 0.72f;
                        line.positionCount = SweepSegments;
                        for (int index = 0; index < SweepSegments; index++)
                        {
                            float angle = index * Mathf.PI * 2f / (SweepSegments - 1);
                            // Even points sit on the inner radius and odd ones on the outer. For
                            // Circle, the inner radius is 72 % of the edge.
                            float radius = index % 2 == 0 ? inner : outer;
                            line.SetPosition(index, geometry.Origin + new Vector3(Mathf.Cos(angle) * radius, 0.015f, Mathf.Sin(angle) * radius));
                        }
                        break;
                    }
                case BossAbilityGeometryKind.Line:
                    {
                        // A perpendicular to Direction in the XZ plane, with the same horizontal
                        // length as Direction.
                        Vector3 right = new Vector3(-geometry.Direction.z, 0f, geometry.Direction.x);
                        line.positionCount = 16;
                        for (int index = 0; index < 16; index++)
                        {
                            float t = index / 15f;
                            float side = (index % 2 == 0 ? -1f : 1f) * geometry.Secondary * 0.42f;
                            line.SetPosition(index, geometry.Origin + geometry.Direction * (geometry.Primary * t) + right * side + Vector3.up * 0.015f);
                        }
                        break;
                    }
                case BossAbilityGeometryKind.Cone:
                    {
                        float center = Mathf.Atan2(geometry.Direction.z, geometry.Direction.x);
                        float half = geometry.Secondary * 0.5f * Mathf.Deg2Rad;
                        line.positionCount = 16;
                        for (int index = 0; index < 16; index++)
                        {
                            float angle = Mathf.Lerp(center - half, center + half, index / 15f);
                            float distance = index % 2 == 0 ? geometry.Primary * 0.35f : geometry.Primary * 0.92f;
                            line.SetPosition(index, geometry.Origin + new Vector3(Mathf.Cos(angle) * distance, 0.015f, Mathf.Sin(angle) * distance));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The smoothstepped progress drives strength, and a sine of absolute server time drives
        /// the pulse. Example: PulseFrequency 2 at time 0.125 gives a phase of π/2, so activation
        /// is 1 and pulseAlpha is 1.16. BorderWidth 0.1 grows from 0.082 at the start to 0.122 at
        /// resolve.
        /// </summary>
        private void UpdateTelegraphStyle(double currentServerTime)
        {
            if (_definition == null)
                return;

            float eased = Smooth(_progress);
            float pulse = (float)(currentServerTime * Math.PI * 2d * _definition.PulseFrequency);
            float activation = 0.5f + 0.5f * Mathf.Sin(pulse);
            float pulseAlpha = Mathf.Lerp(0.82f, 1.16f, activation);
            // The result can exceed 1 (at most 1.16). ApplyStyle clamps the multiplier, so alpha
            // simply saturates at the peak.
            float alpha = Mathf.Lerp(0.48f, 1f, eased) * pulseAlpha;
            float width = _definition.BorderWidth * Mathf.Lerp(0.82f, 1.22f, eased);
            ApplyStyle(_primary, _definition.Color, alpha, width, false);
            // Passing true applies a further 0.65 factor in ApplyStyle, so the secondary line ends
            // up about 0.36 of the width.
            ApplyStyle(_secondary, _definition.BorderColor, alpha * 0.92f, width * 0.55f, true);
            ApplyStyle(_pattern, _definition.BorderColor, Mathf.Lerp(0.62f, 1f, eased), width * 0.48f, true);
            ApplyStyle(_sweep, _definition.BorderColor, Mathf.Lerp(0.55f, 1f, eased), width * 0.95f, false);
            ApplyMeshStyle(
                _fillRenderer,
                _definition.Color,
                Mathf.Lerp(0.1f, 0.24f, eased) * Mathf.Lerp(0.86f, 1.08f, activation));
            ApplyMeshStyle(
                _progressRenderer,
                Color.Lerp(_definition.Color, _definition.BorderColor, 0.35f),
                Mathf.Lerp(0.12f, 0.34f, eased));
            // Both meshes are rebuilt on every call so the progress fill follows _progress.
            if (_fillMesh != null && _root != null)
                BuildAreaMesh(_fillMesh, _root.transform, _geometry, 1f, 1f, FillHeight);
            DrawProgress();
            DrawSweep();
        }

        /// <summary>
        /// The progress mesh covers the elapsed fraction of the shape. The 0.001 floor keeps it
        /// from being empty. Discs and rings fill angularly from the −Z side toward +X, lines fill
        /// along their length, and cones fill from one edge.
        /// </summary>
        private void DrawProgress()
        {
            if (_progressMesh == null || _root == null)
                return;
            BuildAreaMesh(_progressMesh, _root.transform, _geometry, Math.Max(0.001f, _progress), 1f, ProgressHeight);
        }

        /// <summary>
        /// The sweep line moves toward the resolve point. A circle's ring shrinks from 104 % of the
        /// radius to 10 % (floor 0.08): radius 5 at eased 0.5 gives 2.85. A ring's sweep moves from
        /// the outer radius to the inner one. A line's crossbar travels from origin to end. A
        /// cone's arc grows outward from 0.08.
        /// </summary>
        private void DrawSweep()
        {
            if (_sweep == null)
                return;
            float eased = Smooth(_progress);
            switch (_geometry.Kind)
            {
                case BossAbilityGeometryKind.Circle:
                    DrawRing(_sweep, _geometry.Origin, Mathf.Lerp(_geometry.Primary * 1.04f, Math.Max(0.08f, _geometry.Primary * 0.1f), eased), 0.022f);
                    break;
                case BossAbilityGeometryKind.Ring:
                    DrawRing(_sweep, _geometry.Origin, Mathf.Lerp(_geometry.Primary, _geometry.Secondary, eased), 0.022f);
                    break;
                case BossAbilityGeometryKind.Line:
                    DrawCrossbar(_sweep, _geometry.Origin, _geometry.Direction, _geometry.Primary * eased, _geometry.Secondary, 0.022f);
                    break;
                case BossAbilityGeometryKind.Cone:
                    DrawConeArc(_sweep, _geometry.Origin, _geometry.Direction, Math.Max(0.08f, _geometry.Primary * eased), _geometry.Secondary, 0.022f);
                    break;
            }
        }

        private void BeginAfterglow(double currentServerTime)
        {
            // No flash is started if Tick arrives after the flash would already be over. Example:
            // resolve 12 and current 12.4 is later than 12.32.
            if (_definition == null || _afterglowRoot == null || currentServerTime > _resolveTime + AfterglowDurationSeconds)
                return;
            _afterglowGeometry = _geometry;
            _afterglowColor = _definition.Color;
            _afterglowBorderColor = _definition.BorderColor;
            _afterglowBorderWidth = _definition.BorderWidth;
            // Anchored at the resolve time, so a late Tick starts the flash partway through
            // instead of at its beginning.
            _afterglowStartTime = _resolveTime;
            _afterglowEndTime = _resolveTime + AfterglowDurationSeconds;
            _afterglowVisible = true;
            _afterglowRoot.SetActive(true);
            // Draws the first flash frame at once, since Hide is about to deactivate the
            // telegraph.
            TickAfterglow(currentServerTime);
        }

        /// <summary>
        /// Maps the 0.32 s window to t in 0..1. Ease-out drives expansion and smoothstep drives the
        /// fade. At t = 0.5: expansion is 0.75, fade is 0.5, and the shape scale is 1.075. The fill
        /// alpha is 0.42 × fade, and the edge width narrows from 1.45 to 0.55 of the border width.
        /// </summary>
        private void TickAfterglow(double currentServerTime)
        {
            if (!_afterglowVisible)
                return;
            // A null root covers the case where Dispose has already run.
            if (currentServerTime >= _afterglowEndTime || _afterglowRoot == null)
            {
                ClearAfterglow();
                return;
            }

            float t = Mathf.Clamp01((float)((currentServerTime - _afterglowStartTime) / AfterglowDurationSeconds));
            float expansion = 1f - (1f - t) * (1f - t); // Ease-out expansion.
            float fade = 1f - Smooth(t);
            float ringExpansion = 1f + expansion * 0.1f;
            if (_afterglowMesh != null)
                BuildAreaMesh(_afterglowMesh, _afterglowRoot.transform, _afterglowGeometry, 1f, ringExpansion, AfterglowHeight);
            ApplyMeshStyle(
                _afterglowRenderer,
                Color.Lerp(_afterglowColor, _afterglowBorderColor, 0.55f),
                0.42f * fade);
            DrawGeometryOutline(_impact, _afterglowGeometry, ringExpansion, 0.028f);
            ApplyStyle(_impact, _afterglowBorderColor, fade, _afterglowBorderWidth * Mathf.Lerp(1.45f, 0.55f, expansion), false);
        }

        /// <summary>
        /// Empties the mesh and the edge line as well as hiding them, so no stale shape shows when
        /// the root is next activated.
        /// </summary>
        private void ClearAfterglow()
        {
            _afterglowVisible = false;
            if (_afterglowRoot != null)
                _afterglowRoot.SetActive(false);
            if (_afterglowMesh != null)
                _afterglowMesh.Clear(false);
            if (_impact != null)
                _impact.positionCount = 0;
        }

        /// <summary>
        /// Fills the scratch lists in localSpace and uploads them in one pass. Fraction is clamped
        /// to 0..1 and expansion has a 0.01 floor. Ring uses Secondary as the inner radius and
        /// Primary as the outer one. Line scales length by fraction. Cone scales radius by
        /// expansion but leaves its angle unscaled.
        /// </summary>
        private void BuildAreaMesh(
            Mesh mesh,
            Transform localSpace,
            ResolvedAbilityGeometry geometry,
            float fraction,
            float expansion,
            float height)
        {
            _scratchVertices.Clear();
            _scratchTriangles.Clear();
            _scratchColors.Clear();
            fraction = Mathf.Clamp01(fraction);
            expansion = Math.Max(0.01f, expansion);
            switch (geometry.Kind)
            {
                case BossAbilityGeometryKind.Circle:
                    AddDisc(localSpace, geometry.Origin, geometry.Primary * expansion, fraction, height);
                    break;
                case BossAbilityGeometryKind.Ring:
                    AddAnnulus(localSpace, geometry.Origin, geometry.Secondary * expansion, geometry.Primary * expansion, fraction, height);
                    break;
                case BossAbilityGeometryKind.Line:
                    AddRectangle(localSpace, geometry.Origin, geometry.Direction, geometry.Primary * expansion * fraction, geometry.Secondary * expansion, height);
                    break;
                case BossAbilityGeometryKind.Cone:
                    AddConeSector(localSpace, geometry.Origin, geometry.Direction, geometry.Primary * expansion, geometry.Secondary, fraction, height);
                    break;
            }

            mesh.Clear(false);
            // A geometry kind that matches no case adds no vertices, so the mesh is left cleared.
            if (_scratchVertices.Count == 0)
                return;
            for (int index = 0; index < _scratchVertices.Count; index++)
                _scratchColors.Add(Color.white);
            mesh.SetVertices(_scratchVertices);
            mesh.SetColors(_scratchColors);
            // Passing true recalculates bounds, so culling follows the new shape.
            mesh.SetTriangles(_scratchTriangles, 0, true);
        }

        /// <summary>
        /// Builds a triangle fan: vertex 0 is the centre and vertices 1..65 lie on the rim. Each
        /// segment i adds (0, i+1, i). A fraction of 0.25 yields a quarter wedge starting at −Z.
        /// </summary>
        private void AddDisc(Transform localSpace, Vector3 center, float radius, float fraction, float height)
        {
            float sweep = Math.Max(0.001f, fraction) * Mathf.PI * 2f;
            _scratchVertices.Add(ToLocal(localSpace, center, height));
            for (int index = 0; index <= CurvedSegments; index++)
            {
                float angle = -Mathf.PI * 0.5f + sweep * index / CurvedSegments;
                _scratchVertices.Add(ToLocal(localSpace, center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), height));
                if (index == 0)
                    continue;
                _scratchTriangles.Add(0);
                _scratchTriangles.Add(index + 1);
                _scratchTriangles.Add(index);
            }
        }

        /// <summary>
        /// Builds a strip with inner and outer vertices interleaved: vertex 2i is on the inner
        /// radius and 2i+1 on the outer. For segment 1 that gives previousInner 0, previousOuter 1,
        /// currentInner 2 and currentOuter 3, producing triangles (0,2,1) and (1,2,3).
        /// </summary>
        private void AddAnnulus(Transform localSpace, Vector3 center, float innerRadius, float outerRadius, float fraction, float height)
        {
            float sweep = Math.Max(0.001f, fraction) * Mathf.PI * 2f;
            for (int index = 0; index <= CurvedSegments; index++)
            {
                float angle = -Mathf.PI * 0.5f + sweep * index / CurvedSegments;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _scratchVertices.Add(ToLocal(localSpace, center + direction * innerRadius, height));
                _scratchVertices.Add(ToLocal(localSpace, center + direction * outerRadius, height));
                if (index == 0)
                    continue;
                int previousInner = (index - 1) * 2;
                int previousOuter = previousInner + 1;
                int currentInner = index * 2;
                int currentOuter = currentInner + 1;
                _scratchTriangles.Add(previousInner);
                _scratchTriangles.Add(currentInner);
                _scratchTriangles.Add(previousOuter);
                _scratchTriangles.Add(previousOuter);
                _scratchTriangles.Add(currentInner);
                _scratchTriangles.Add(currentOuter);
            }
        }

        /// <summary>
        /// The corners go origin−side, origin+side, end+side, end−side, and the two triangles share
        /// the 0–2 diagonal. The 0.001 length floor keeps the quad from collapsing.
        /// </summary>
        private void AddRectangle(Transform localSpace, Vector3 origin, Vector3 direction, float length, float width, float height)
        {
            Vector3 side = new Vector3(-direction.z, 0f, direction.x) * (width * 0.5f);
            Vector3 end = origin + direction * Math.Max(0.001f, length);
            _scratchVertices.Add(ToLocal(localSpace, origin - side, height));
            _scratchVertices.Add(ToLocal(localSpace, origin + side, height));
            _scratchVertices.Add(ToLocal(localSpace, end + side, height));
            _scratchVertices.Add(ToLocal(localSpace, end - side, height));
            _scratchTriangles.Add(0);
            _scratchTriangles.Add(2);
            _scratchTriangles.Add(1);
            _scratchTriangles.Add(0);
            _scratchTriangles.Add(3);
            _scratchTriangles.Add(2);
        }

        /// <summary>
        /// Starts at one edge (center − half) and sweeps fraction × angle. Example: a 90° cone at
        /// fraction 0.5 fills from center − 45° to center.
        /// </summary>
        private void AddConeSector(
            Transform localSpace,
            Vector3 origin,
            Vector3 direction,
            float radius,
            float angleDegrees,
            float fraction,
            float height)
        {
            float center = Mathf.Atan2(direction.z, direction.x);
            float halfAngle = angleDegrees * 0.5f * Mathf.Deg2Rad;
            float start = center - halfAngle;
            float sweep = angleDegrees * Mathf.Deg2Rad * Math.Max(0.001f, fraction);
            _scratchVertices.Add(ToLocal(localSpace, origin, height));
            for (int index = 0; index <= CurvedSegments; index++)
            {
                float angle = start + sweep * index / CurvedSegments;
                _scratchVertices.Add(ToLocal(localSpace, origin + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), height));
                if (index == 0)
                    continue;
                _scratchTriangles.Add(0);
                _scratchTriangles.Add(index + 1);
                _scratchTriangles.Add(index);
            }
        }

        /// <summary>
        /// Writes both _Color and _BaseColor, so whichever property the chosen shader reads
        /// receives the tint. The alpha multiplier is clamped to 0..1.
        /// </summary>
        private void ApplyMeshStyle(MeshRenderer renderer, Color color, float alphaMultiplier)
        {
            if (renderer == null)
                return;
            color.a *= Mathf.Clamp01(alphaMultiplier);
            if (_propertyBlock == null)
                _propertyBlock = new MaterialPropertyBlock();

            _propertyBlock.Clear();
            _propertyBlock.SetColor("_Color", color);
            _propertyBlock.SetColor("_BaseColor", color);
            renderer.SetPropertyBlock(_propertyBlock);
        }

        /// <summary>
        /// The lift is added along world up before conversion, so it stays vertical whatever the
        /// owner's rotation.
        /// </summary>
        private static Vector3 ToLocal(Transform localSpace, Vector3 worldPosition, float height)
        {
            return localSpace.InverseTransformPoint(worldPosition + Vector3.up * height);
        }

        /// <summary>
        /// Smoothstep, 3v² − 2v³: 0.25 maps to 0.15625 and 0.5 maps to 0.5.
        /// </summary>
        private static float Smooth(float value)
        {
            return value * value * (3f - 2f * value);
        }

        /// <summary>
        /// Circle and Ring both get only the outer ring. For Line, expansion scales both length and
        /// width; for Cone, only the radius.
        /// </summary>
        private static void DrawGeometryOutline(LineRenderer line, ResolvedAbilityGeometry geometry, float expansion, float height)
        {
            if (line == null)
                return;
            switch (geometry.Kind)
            {
                case BossAbilityGeometryKind.Circle:
                case BossAbilityGeometryKind.Ring:
                    DrawRing(line, geometry.Origin, geometry.Primary * expansion, height);
                    break;
                case BossAbilityGeometryKind.Line:
                    DrawRectangle(line, geometry.Origin, geometry.Direction, geometry.Primary * expansion, geometry.Secondary * expansion, height);
                    break;
                case BossAbilityGeometryKind.Cone:
                    DrawCone(line, geometry.Origin, geometry.Direction, geometry.Primary * expansion, geometry.Secondary, height);
                    break;
            }
        }

        /// <summary>
        /// 64 points closed by loop. The height is a world Y offset added to the centre.
        /// </summary>
        private static void DrawRing(LineRenderer line, Vector3 center, float radius, float height = 0f)
        {
            line.loop = true;
            line.positionCount = CurvedSegments;
            for (int index = 0; index < CurvedSegments; index++)
            {
                float angle = index * Mathf.PI * 2f / CurvedSegments;
                line.SetPosition(index, center + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// Uses the same corner order as AddRectangle, closed by loop.
        /// </summary>
        private static void DrawRectangle(LineRenderer line, Vector3 origin, Vector3 direction, float length, float width, float height = 0f)
        {
            Vector3 side = new Vector3(-direction.z, 0f, direction.x) * (width * 0.5f);
            Vector3 end = origin + direction * length;
            line.loop = true;
            line.positionCount = 4;
            Vector3 elevation = Vector3.up * height;
            line.SetPosition(0, origin - side + elevation);
            line.SetPosition(1, origin + side + elevation);
            line.SetPosition(2, end + side + elevation);
            line.SetPosition(3, end - side + elevation);
        }

        private static void DrawCenterLine(LineRenderer line, Vector3 origin, Vector3 direction, float length, float height = 0f)
        {
            line.loop = false;
            line.positionCount = 2;
            Vector3 elevation = Vector3.up * height;
            line.SetPosition(0, origin + elevation);
            line.SetPosition(1, origin + direction * length + elevation);
        }

        /// <summary>
        /// The apex is point 0, followed by 65 arc points. Loop joins the last arc point back to
        /// the apex, outlining the whole wedge with 66 points.
        /// </summary>
        private static void DrawCone(LineRenderer line, Vector3 origin, Vector3 direction, float radius, float angleDegrees, float height = 0f)
        {
            float center = Mathf.Atan2(direction.z, direction.x);
            float half = angleDegrees * 0.5f * Mathf.Deg2Rad;
            line.loop = true;
            line.positionCount = CurvedSegments + 2;
            Vector3 elevation = Vector3.up * height;
            line.SetPosition(0, origin + elevation);
            for (int index = 0; index <= CurvedSegments; index++)
            {
                float angle = Mathf.Lerp(center - half, center + half, index / (float)CurvedSegments);
                line.SetPosition(index + 1, origin + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// A single segment perpendicular to Direction, placed distance along it and spanning the
        /// full width.
        /// </summary>
        private static void DrawCrossbar(LineRenderer line, Vector3 origin, Vector3 direction, float distance, float width, float height)
        {
            Vector3 center = origin + direction * distance + Vector3.up * height;
            Vector3 side = new Vector3(-direction.z, 0f, direction.x) * (width * 0.5f);
            line.loop = false;
            line.positionCount = 2;
            line.SetPosition(0, center - side);
            line.SetPosition(1, center + side);
        }

        /// <summary>
        /// An open arc of 33 points with no apex.
        /// </summary>
        private static void DrawConeArc(LineRenderer line, Vector3 origin, Vector3 direction, float radius, float angleDegrees, float height)
        {
            float center = Mathf.Atan2(direction.z, direction.x);
            float half = angleDegrees * 0.5f * Mathf.Deg2Rad;
            line.loop = false;
            line.positionCount = SweepSegments + 1;
            for (int index = 0; index <= SweepSegments; index++)
            {
                float angle = Mathf.Lerp(center - half, center + half, index / (float)SweepSegments);
                line.SetPosition(index, origin + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
            }
        }

        /// <summary>
        /// The alpha multiplier is clamped. The secondary flag adds a 0.65 width factor, and width
        /// has a 0.01 floor: width 0.1 with secondary gives 0.065.
        /// </summary>
        private static void ApplyStyle(LineRenderer line, Color color, float alphaMultiplier, float width, bool secondary)
        {
            if (line == null)
                return;
            color.a *= Mathf.Clamp01(alphaMultiplier);
            line.startColor = color;
            line.endColor = color;
            line.widthMultiplier = Math.Max(0.01f, secondary ? width * 0.65f : width);
        }

        /// <summary>
        /// Hide and ClearAfterglow run first to stop the audio. Destroying the roots removes their
        /// child layers, but the meshes and material are separate objects and need their own
        /// Destroy. Nulling every field turns Draw and Tick into no-ops, and a later Show or
        /// TryPrepare builds a fresh rig.
        /// </summary>
        public void Dispose()
        {
            Hide();
            ClearAfterglow();
            if (_root != null)
                UnityEngine.Object.Destroy(_root);
            if (_afterglowRoot != null)
                UnityEngine.Object.Destroy(_afterglowRoot);
            if (_fillMesh != null)
                UnityEngine.Object.Destroy(_fillMesh);
            if (_progressMesh != null)
                UnityEngine.Object.Destroy(_progressMesh);
            if (_afterglowMesh != null)
                UnityEngine.Object.Destroy(_afterglowMesh);
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
            _root = null;
            _afterglowRoot = null;
            _primary = null;
            _secondary = null;
            _pattern = null;
            _sweep = null;
            _impact = null;
            _fillMesh = null;
            _progressMesh = null;
            _afterglowMesh = null;
            _fillRenderer = null;
            _progressRenderer = null;
            _afterglowRenderer = null;
            _propertyBlock = null;
            _material = null;
        }
    }
}
