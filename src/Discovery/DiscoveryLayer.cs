/*
 * Keeps a per-character, per-world set of discovered markers, plus trails, on the game's map. Each
 * frame Update checks the player and game singletons, calls EnsureLoaded to switch files when the
 * character or world changes, and rebuilds views when the Minimap instance changes. It then runs a
 * throttled Scan of nearby objects and locations, reads the layer key and saves on a delay.
 * LateUpdate afterwards ticks the large and small views, the legend and the hover tooltip. A
 * change to the marker set bumps its Version, and that single counter drives both redraws and the
 * delayed save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;
using PeldeBex.Cartographer.Map;
using PeldeBex.Cartographer.Ui;

namespace PeldeBex.Cartographer.Discovery
{
    /// <summary>The whole discovery layer: the loaded markers, the trails, and
    /// the glue that keeps them on the map. One per session; the character, the
    /// world and the map can change under it, so it re-tests all three every
    /// frame.</summary>
    internal sealed class DiscoveryLayer
    {
        private readonly ModConfig _cfg;
        private readonly MarkerSet _set = new MarkerSet();
        /// <summary>
        /// Loaded, saved and unloaded alongside the markers, using the same marker path and load
        /// stamp.
        /// </summary>
        public readonly PathRecorder Trails = new PathRecorder();
        /// <summary>
        /// Indexed by (int)Kind, so every Kind value must stay below Kinds.Count.
        /// </summary>
        private readonly bool[] _hidden = new bool[Kinds.Count];
        /// <summary>
        /// Whether the whole layer draws. It is stored in the legend file together with _hidden,
        /// and GroupUnderPointer checks it, so hover and right-click removal stop while it is
        /// false.
        /// </summary>
        private bool _layerShown = true;

        /// <summary>
        /// _playerId and _worldUid name the loaded session. A non-null _markerPath means something
        /// is loaded.
        /// </summary>
        private long _playerId;
        private long _worldUid;
        private string _worldName;
        private string _markerPath;
        private string _legendPath;
        /// <summary>
        /// The set's Version at the last successful marker write. Any difference means there are
        /// unsaved changes.
        /// </summary>
        private int _savedVersion;
        private bool _legendDirty;
        /// <summary>
        /// Time at which the delayed marker save fires, or -1 when no save is pending.
        /// </summary>
        private float _saveAt = -1f;

        /// <summary>
        /// Built on the first Scan by BuildHashes and keyed by prefab hash, so it can be looked up
        /// directly with zdo.GetPrefab().
        /// </summary>
        private Dictionary<int, Kind> _objectKinds;
        private HashSet<int> _tarHashes;
        /// <summary>
        /// Maps a location's instance ID to its Kind as an int, or to -1 when it matches no kind,
        /// so TryLocation runs once per location object.
        /// </summary>
        private readonly Dictionary<int, int> _locationKinds = new Dictionary<int, int>();
        private float _nextScan;
        /// <summary>
        /// A float.MaxValue x makes the first distance check count as movement.
        /// </summary>
        private Vector3 _lastScanPos = new Vector3(float.MaxValue, 0f, 0f);
        /// <summary>
        /// Parallel to _presentKind: each index holds one tracked object within the keep reach of
        /// the latest Scan.
        /// </summary>
        private readonly List<Vector3> _present = new List<Vector3>();
        private readonly List<Kind> _presentKind = new List<Kind>();
        /// <summary>
        /// Positions of unpicked tar pickables found in the latest Scan, searched by AnyTarNear.
        /// </summary>
        private readonly List<Vector3> _tarOpen = new List<Vector3>();

        private Minimap _mm;
        private MapView _large;
        private MapView _small;
        private Legend _legend;
        private TextMeshProUGUI _tooltip;
        private Group _hover;
        /// <summary>
        /// Text form of the markers as loaded, one Line per marker, rebuilt only in EnsureLoaded.
        /// </summary>
        public string[] LoadedLines { get; private set; } = new string[0];
        /// <summary>
        /// Set to -1 so the first Scan always marks the views dirty.
        /// </summary>
        private int _lastDrawnVersion = -1;
        private UIInputHandler _rightClickHandler;
        public string LastRightClickNote { get; private set; } = "none yet";

        /// <summary>
        /// Cache key for the tooltip: Describe runs again only when the hovered group, its member
        /// count or its first member changes.
        /// </summary>
        private Group _tipGroup;
        private int _tipCount;
        private Marker _tipFirst;
        private string _tipText;
        private Image _tipPlate;

        public DiscoveryLayer(ModConfig cfg)
        {
            _cfg = cfg;
        }

        public MarkerSet Markers { get { return _set; } }
        public bool LayerShown { get { return _layerShown; } }
        public bool IsHidden(Kind k) { return _hidden[(int)k]; }
        public string MarkerPath { get { return _markerPath; } }
        public string LegendPath { get { return _legendPath; } }
        public Legend Legend { get { return _legend; } }
        public MapView LargeView { get { return _large; } }
        public MapView SmallView { get { return _small; } }
        public Group Hovered { get { return _hover; } }

        // --------------------------------------------------------------
        // Character and world

        private void EnsureLoaded()
        {
            // Read every frame, so a switch of character or world is noticed on the frame it
            // happens.
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            long worldUid = ZNet.instance.GetWorldUID();
            string worldName = ZNet.World != null ? ZNet.World.m_name : "world";
            // Same character and world with a file already loaded: nothing to do.
            if (_markerPath != null && playerId == _playerId && worldUid == _worldUid) return;
            // A different session is loaded: save its pending changes and clear it before loading
            // the new one.
            if (_markerPath != null) Unload();
            // A player ID of 0 loads nothing and leaves _markerPath null, so Update stops there
            // and this retries on the next frame.
            if (playerId == 0) return;

            _playerId = playerId;
            _worldUid = worldUid;
            _worldName = worldName;

            string dir = Path.Combine(Paths.ConfigPath, "PeldeBex.Cartographer");
            string who = playerId.ToString(CultureInfo.InvariantCulture);
            // Example: world uid 42 and player 7 give MarkerFile.Safe(name)-42-7.markers. The
            // legend path below depends only on the player, so one legend serves that character in
            // every world.
            _markerPath = Path.Combine(dir, MarkerFile.Safe(worldName) + "-" + worldUid.ToString(CultureInfo.InvariantCulture) + "-" + who + ".markers");
            _legendPath = Path.Combine(dir, "legend-" + who + ".txt");

            // One stamp is shared by the marker, trail and legend loads.
            string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            string detail, aside;
            // The callback returns null on success, otherwise the parser's reason; the parser
            // fills _set directly.
            FileStatus got = MarkerFile.Load(_markerPath, stamp, delegate(string text)
            {
                string why;
                return MarkerFile.TryParseMarkers(text, _set, out why) ? null : why;
            }, out detail, out aside);
            // Any result but Ok empties the set, dropping whatever a failed parse left in it.
            if (got != FileStatus.Ok) _set.Clear();
            if (got == FileStatus.Corrupt)
            {
                LastLoadNote = "The marker file was damaged (" + detail + ")" + (aside != null ? " and was moved to " + aside : "") + ". Starting with no markers.";
                Log.Warning(LastLoadNote);
            }
            else
                LastLoadNote = got == FileStatus.Ok ? "Loaded " + _set.Count + " markers." : "No markers yet.";
            var lines = new string[_set.All.Count];
            for (int i = 0; i < lines.Length; i++) lines[i] = Line(_set.All[i]);
            LoadedLines = lines;
            // A fresh load counts as saved, so the markers just read are not written back.
            _savedVersion = _set.Version;

            Trails.Load(_markerPath, stamp);

            got = MarkerFile.Load(_legendPath, stamp, delegate(string text)
            {
                string why;
                bool shown;
                if (!MarkerFile.TryParseLegend(text, out shown, _hidden, out why)) return why;
                _layerShown = shown;
                return null;
            }, out detail, out aside);
            if (got != FileStatus.Ok)
            {
                // Cleared because a failed parse may have written into _hidden. The defaults then
                // apply: the layer is on and every kind shows.
                Array.Clear(_hidden, 0, _hidden.Length);
                _layerShown = true;
                if (got == FileStatus.Corrupt)
                    Log.Warning("The legend file was damaged (" + detail + ")" + (aside != null ? " and was moved to " + aside : "") + ". Showing everything.");
            }
            // The legend as loaded matches disk.
            _legendDirty = false;

            // Reset so that the next Update scans at once and treats the position as moved.
            _lastScanPos = new Vector3(float.MaxValue, 0f, 0f);
            _nextScan = 0f;
            Log.Info("Discovery layer for this character on " + worldName + ": " + LastLoadNote + " " + Trails.LastLoadNote);
            MarkViewsDirty();
        }

        /// <summary>
        /// A marker save fires 2 seconds after the first unsaved change is seen, not after the last
        /// one. Changes at now=10 and now=11 both save at 12. The legend saves on the same call it
        /// turns dirty.
        /// </summary>
        private void SaveIfDue(float now)
        {
            if (_set.Version != _savedVersion)
            {
                if (_saveAt < 0f) _saveAt = now + 2f;
                if (now >= _saveAt) SaveNow();
            }
            if (_legendDirty) SaveLegend();
            Trails.SaveIfDue(now);
        }

        /// <summary>Writes the markers now, cancelling any pending delayed save.</summary>
        public void SaveNow()
        {
            // Cleared before writing, so a failed write leaves the versions unequal and SaveIfDue
            // schedules another try 2 seconds later.
            _saveAt = -1f;
            if (_markerPath == null) return;
            string why = MarkerFile.Save(_markerPath, MarkerFile.SerializeMarkers(_set.All));
            if (why != null) { Log.Warning("Could not save the markers: " + why); return; }
            _savedVersion = _set.Version;
        }

        private void SaveLegend()
        {
            // Cleared before writing, so a failed legend write is not tried again until the legend
            // changes.
            _legendDirty = false;
            if (_legendPath == null) return;
            string why = MarkerFile.Save(_legendPath, MarkerFile.SerializeLegend(_layerShown, _hidden));
            if (why != null) Log.Warning("Could not save the legend: " + why);
        }

        private void Unload()
        {
            // Pending changes are written while the paths are still known; afterwards the set is
            // empty and counts as saved.
            if (_markerPath != null && _set.Version != _savedVersion) SaveNow();
            if (_legendDirty) SaveLegend();
            Trails.Unload();
            _markerPath = null;
            _legendPath = null;
            _set.Clear();
            _savedVersion = _set.Version;
            // With _markerPath null and the ID zeroed, the next EnsureLoaded does a full load.
            _playerId = 0;
            MarkViewsDirty();
        }

        // --------------------------------------------------------------
        // Scanning

        private void BuildHashes()
        {
            // Prefab names are hashed once here so that Scan can compare them with the ints
            // returned by zdo.GetPrefab.
            _objectKinds = new Dictionary<int, Kind>();
            foreach (var pair in Kinds.Objects) _objectKinds[pair.Key.GetStableHashCode()] = pair.Value;
            _tarHashes = new HashSet<int>();
            foreach (string id in Kinds.TarPickables) _tarHashes.Add(id.GetStableHashCode());
        }

        /// <summary>
        /// Makes three passes around one position: tracked ZDO instances and tar pickables, then
        /// locations, then existing deposit markers. Example with radius 50: markReach is 2500, so
        /// new marks are made within 50 m, and keepReach is 3364, so objects count as present
        /// within 58 m.
        /// </summary>
        public void Scan(Vector3 pos)
        {
            if (_mm == null || ZNetScene.instance == null) return;
            if (_objectKinds == null) BuildHashes();
            Stopwatch watch = Stopwatch.StartNew();
            Scans++;
            float radius = _cfg.RangeClamped;
            float markReach = radius * radius;
            // The extra 8 m keeps objects slightly beyond marking range in _present, which the
            // deposit pass below compares against.
            float keepReach = (radius + 8f) * (radius + 8f);

            _present.Clear();
            _presentKind.Clear();
            _tarOpen.Clear();
            foreach (var pair in ZNetScene.instance.m_instances)
            {
                ZDO zdo = pair.Key;
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                Kind kind;
                // A prefab that matches a tracked kind is never also treated as tar.
                bool isKind = _objectKinds.TryGetValue(prefab, out kind);
                bool isTar = !isKind && _tarHashes.Contains(prefab);
                if (!isKind && !isTar) continue;

                Vector3 at = zdo.GetPosition();
                float dx = at.x - pos.x, dz = at.z - pos.z;
                float dist2 = dx * dx + dz * dz;

                if (isTar)
                {
                    // Tar uses a wider reach: 900 is added to the squared limit, so with keepReach
                    // 3364 the limit is sqrt(4264), about 65.3 m rather than 58 m.
                    if (dist2 <= keepReach + 900f && !zdo.GetBool(ZDOVars.s_picked, false)) _tarOpen.Add(at);
                    continue;
                }

                if (dist2 > keepReach) continue;
                _present.Add(at);
                _presentKind.Add(kind);
                // Only spots the map has already explored receive a new marker.
                if (dist2 <= markReach && _mm.IsExplored(at)) _set.Add(kind, at.x, at.z, false);
            }

            foreach (Location loc in Location.s_allLocations)
            {
                if (loc == null) continue;
                int id = loc.GetInstanceID();
                int kind;
                // A location not yet seen is classified once, and the result is cached by instance
                // ID.
                if (!_locationKinds.TryGetValue(id, out kind))
                {
                    Kind found;
                    kind = Kinds.TryLocation(Utils.GetPrefabName(loc.gameObject), out found) ? (int)found : -1;
                    _locationKinds[id] = kind;
                }
                if (kind < 0) continue;
                Vector3 at = loc.transform.position;
                float dx = at.x - pos.x, dz = at.z - pos.z;
                if (dx * dx + dz * dz > markReach || !_mm.IsExplored(at)) continue;
                _set.Add((Kind)kind, at.x, at.z, false);

                // A tar location is dimmed when no unpicked tar lies near it.
                if (kind == (int)Kind.Tar)
                {
                    // Finds the marker that Add placed at this spot and dims it according to the
                    // open tar collected in the first pass.
                    Marker pit = _set.Find(Kind.Tar, at.x, at.z);
                    if (pit != null) _set.SetDim(pit, !AnyTarNear(at, 30f));
                }
            }

            // Deposits are judged only where a live scan could have seen them:
            // inside the scan radius, in a loaded zone.
            float zoneRadius = Mathf.Max(0f, radius - 4f);
            // Example: radius 50 gives a zone radius of 46, so every judged deposit lies at least
            // 12 m inside the 58 m reach used to fill _present. A radius below 4 gives 0, and then
            // only a deposit at distance 0 is judged.
            float zone2 = zoneRadius * zoneRadius;
            var marks = _set.All;
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                Marker mark = marks[i];
                if (!Kinds.IsDeposit(mark.Kind)) continue;
                float dx = mark.X - pos.x, dz = mark.Z - pos.z;
                if (dx * dx + dz * dz > zone2) continue;
                // Markers store only X and Z, so the player's height fills in y for the zone test.
                var centre = new Vector3(mark.X, pos.y, mark.Z);
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(centre)) continue;
                // IsPresent checks whether an object of the same kind was seen within 4 m in this
                // scan.
                _set.Judge(mark, IsPresent(mark.Kind, mark.X, mark.Z));
            }

            // LastScanMs covers only the marker passes; trail time goes to PathCost.
            LastScanMs = (float)watch.Elapsed.TotalMilliseconds;
            Stopwatch trailWatch = Stopwatch.StartNew();
            Trails.Scan(_mm, pos, radius);
            PathCost.AddMain(trailWatch.Elapsed.TotalMilliseconds);

            // Any change to the set during this scan causes exactly one redraw request.
            if (_set.Version != _lastDrawnVersion)
            {
                _lastDrawnVersion = _set.Version;
                MarkViewsDirty();
            }
        }

        /// <summary>
        /// Matches only objects of exactly kind k within 4 m, because 16 is 4 squared and the
        /// comparison is strict. It searches linearly through the lists filled earlier in the same
        /// Scan.
        /// </summary>
        private bool IsPresent(Kind k, float x, float z)
        {
            for (int i = 0; i < _present.Count; i++)
            {
                if (_presentKind[i] != k) continue;
                float dx = _present[i].x - x, dz = _present[i].z - z;
                if (dx * dx + dz * dz < 16f) return true;
            }
            return false;
        }

        /// <summary>
        /// Strict less-than on the squared radius: a radius of 30 gives 900.
        /// </summary>
        private bool AnyTarNear(Vector3 p, float radius)
        {
            float reach = radius * radius;
            foreach (Vector3 t in _tarOpen)
            {
                float dx = t.x - p.x, dz = t.z - p.z;
                if (dx * dx + dz * dz < reach) return true;
            }
            return false;
        }

        // --------------------------------------------------------------
        // Views

        private void AttachMap(Minimap mm)
        {
            // The old views are destroyed first. If the new minimap is null or lacks pin roots,
            // _mm still takes the new value, but no views or click hook are created.
            DestroyViews();
            _mm = mm;
            if (mm == null || mm.m_pinRootLarge == null || mm.m_pinRootSmall == null) return;
            _large = new MapView(mm, mm.m_mapImageLarge, 30f, true);
            _small = new MapView(mm, mm.m_mapImageSmall, 16f, false);
            HookRightClick(mm);
        }

        private void DestroyViews()
        {
            UnhookRightClick();
            if (_large != null) _large.Destroy();
            if (_small != null) _small.Destroy();
            _large = _small = null;
            if (_legend != null) _legend.Destroy();
            _legend = null;
            if (_tipPlate != null) UnityEngine.Object.Destroy(_tipPlate.gameObject);
            _tipPlate = null;
            _tooltip = null;
            _mm = null;
        }

        /// <summary>
        /// True while chat, the console, a text input, a minimap text field or a menu is active.
        /// Both the layer key and right-click removal are ignored during that time.
        /// </summary>
        private static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsActive();
        }

        private void Input()
        {
            if (_mm == null || _mm.m_mode != Minimap.MapMode.Large || Typing()) return;
            // The layer key or D-pad left flips the layer. Update calls SaveIfDue right after
            // Input, so the legend is written on the same frame.
            if (ZInput.GetKeyDown(_cfg.LayerKey.Value) || ZInput.GetButtonDown("JoyDPadLeft")) SetLayerShown(!_layerShown);
        }

        private void HookRightClick(Minimap mm)
        {
            UnhookRightClick();
            var handler = mm.m_mapImageLarge != null ? mm.m_mapImageLarge.GetComponent<UIInputHandler>() : null;
            if (handler == null)
            {
                Log.Warning("The large map has no click handler; right-clicking a marker will do nothing.");
                return;
            }
            // Added in front, this handler comes ahead of the game's existing ones in the
            // invocation list, so it runs first on every right-click.
            handler.m_onRightClick = new Action<UIInputHandler>(OnMapRightClick) + handler.m_onRightClick;
            _rightClickHandler = handler;
        }

        private void UnhookRightClick()
        {
            // Delegate removal matches both target and method, so only this instance's handler is
            // taken out of the list.
            if (_rightClickHandler != null) _rightClickHandler.m_onRightClick -= OnMapRightClick;
            _rightClickHandler = null;
        }

        private void OnMapRightClick(UIInputHandler _)
        {
            // Exceptions are caught here so they do not escape into the click handler's invocation
            // list; the message is kept in LastRightClickNote.
            try
            {
                if (_mm == null || _mm.m_mode != Minimap.MapMode.Large) { LastRightClickNote = "ignored: the large map is not open"; return; }
                if (Typing()) { LastRightClickNote = "ignored: typing, or a menu or text box is open"; return; }
                RightClick();
            }
            catch (Exception e)
            {
                LastRightClickNote = "failed: " + e.Message;
                Log.Warning("Right-clicking a marker failed: " + e.Message);
            }
        }

        private void RightClick()
        {
            Group group = GroupUnderPointer();
            if (group == null) { LastRightClickNote = "no marker under the pointer at " + ZInput.pointerPosition; return; }

            // Where a marker shares its spot with one of the game's own pins, a
            // right-click is the game's to interpret: leave it alone, rather than
            // quietly deleting the wrong mark.
            Vector3 world = _mm.ScreenToWorldPoint(ZInput.pointerPosition);
            var nearPin = _mm.GetClosestPin(world, _mm.PinInteractRadius, true);
            if (nearPin != null) { LastRightClickNote = "left to the game: its pin '" + nearPin.m_name + "' (" + nearPin.m_type + ") is under the pointer at " + nearPin.m_pos; return; }

            // The loop runs over a copy of Members, so it does not depend on any change Remove
            // makes to the group, and it counts only removals that succeed.
            int removed = 0;
            var members = group.Members.ToArray();
            foreach (Marker m in members) if (_set.Remove(m)) removed++;
            LastRightClickNote = "removed " + removed + " marker(s) of " + group.Kind;
            // A removal is written immediately, skipping the 2-second save delay.
            if (removed > 0) { MarkViewsDirty(); SaveNow(); Log.Debug("Removed " + removed + " marker(s) of " + group.Kind + " by right-click."); }
        }

        public Group GroupUnderPointer()
        {
            // Returns null while the layer is hidden, so hover and right-click removal see
            // nothing.
            if (_large == null || !_layerShown) return null;
            return _large.Hit(ZInput.pointerPosition);
        }

        private void UpdateHover()
        {
            _hover = GroupUnderPointer();
            if (_hover == null) { _tipGroup = null; SetTooltip(null); return; }
            // An empty group yields null here, which still takes part in the cache comparison.
            Marker first = _hover.Members.Count > 0 ? _hover.Members[0] : null;
            if (_hover != _tipGroup || _hover.Members.Count != _tipCount || first != _tipFirst)
            {
                _tipGroup = _hover; _tipCount = _hover.Members.Count; _tipFirst = first; _tipText = _hover.Describe();
            }
            SetTooltip(_tipText);
        }

        private void SetTooltip(string text)
        {
            if (text == null)
            {
                // Hidden rather than destroyed, so the plate can be reused; DestroyViews is what
                // destroys it.
                if (_tipPlate != null && _tipPlate.gameObject.activeSelf) _tipPlate.gameObject.SetActive(false);
                return;
            }
            if (_tipPlate == null)
            {
                // Created the first time it is needed, under the large map's root.
                _tipPlate = UiKit.Image(_mm.m_largeRoot.transform, "Cartographer Tooltip", UiKit.Panel, UiKit.PanelColor, false);
                var rect = _tipPlate.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0f, 0f);
                _tooltip = UiKit.Text(rect, "Text", 18f, UiKit.Ink, TextAlignmentOptions.MidlineLeft);
                var label = _tooltip.rectTransform;
                label.anchorMin = Vector2.zero; label.anchorMax = Vector2.one;
                label.offsetMin = new Vector2(10f, 3f); label.offsetMax = new Vector2(-10f, -3f);
            }
            if (!_tipPlate.gameObject.activeSelf) _tipPlate.gameObject.SetActive(true);
            // ForceMeshUpdate makes preferredWidth reflect the new text before the plate is sized.
            if (_tooltip.text != text) { _tooltip.text = text; _tooltip.ForceMeshUpdate(); }
            // The width is the text width plus 20, which matches the 10-unit inset on each side;
            // the height is fixed at 28.
            _tipPlate.rectTransform.sizeDelta = new Vector2(_tooltip.preferredWidth + 20f, 28f);
            // Moved to the end of its siblings so it draws on top of them.
            _tipPlate.transform.SetAsLastSibling();
            Vector2 local;
            // The pointer is converted into the parent's local space, and the plate's bottom-left
            // pivot is placed 16 right and 10 up from it.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_tipPlate.transform.parent, ZInput.pointerPosition, null, out local))
                _tipPlate.rectTransform.anchoredPosition = local + new Vector2(16f, 10f);
        }
        // --------------------------------------------------------------
        // Per frame

        public void Update()
        {
            // If the player or any of the game singletons is missing, the loaded data is saved and
            // unloaded and nothing else runs.
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || Game.instance == null || ZNetScene.instance == null)
            {
                if (_markerPath != null) Unload();
                return;
            }
            EnsureLoaded();
            // Still null while the player ID is 0.
            if (_markerPath == null) return;
            Minimap mm = Minimap.instance;
            // Comparing instances catches a minimap that has been replaced, and rebuilds the views
            // for the new one.
            if (mm != _mm) AttachMap(mm);
            long trailT0 = FrameCost.Now();
            Trails.Pump();
            PathCost.AddMain(FrameCost.MsSince(trailT0));
            // Unscaled time keeps scan timing and save delays running while the time scale is 0.
            float now = Time.unscaledTime;
            if (now >= _nextScan && _mm != null)
            {
                Vector3 p = player.transform.position;
                // Example: moving more than 1 m horizontally since the last scan schedules the
                // next scan 1 s later; standing still schedules it 3 s later.
                bool moved = Utils.DistanceXZ(p, _lastScanPos) > 1f;
                _nextScan = now + (moved ? 1f : 3f);
                _lastScanPos = p;
                Scan(p);
            }
            Input();
            SaveIfDue(now);
        }

        /// <summary>
        /// Runs after Update each frame. Both views are ticked with the current set, the hidden
        /// kinds and the layer flag, and each view is told whether its map mode is active.
        /// </summary>
        public void LateUpdate()
        {
            if (_mm == null) return;
            if (_markerPath == null) { HideViews(); return; }
            bool open = _mm.m_mode == Minimap.MapMode.Large;
            if (_large != null) _large.Tick(open, _set, _hidden, _layerShown);
            if (_small != null) _small.Tick(_mm.m_mode == Minimap.MapMode.Small, _set, _hidden, _layerShown);
            if (open)
            {
                // A missing legend, or one that is no longer Alive, is rebuilt whenever the large
                // map is open.
                if (_legend == null || !_legend.Alive) _legend = new Legend(_mm, this, _cfg);
                _legend.Show(true);
                _legend.Tick();
                UpdateHover();
            }
            else
            {
                if (_legend != null) _legend.Show(false);
                SetTooltip(null);
            }
        }

        private void HideViews()
        {
            if (_large != null && _large.Root != null && _large.Root.gameObject.activeSelf) _large.Root.gameObject.SetActive(false);
            if (_small != null && _small.Root != null && _small.Root.gameObject.activeSelf) _small.Root.gameObject.SetActive(false);
            if (_legend != null) _legend.Show(false);
            _hover = null;
            SetTooltip(null);
        }

        /// <summary>
        /// The views redraw on their next Tick, while the legend refreshes at once.
        /// </summary>
        private void MarkViewsDirty()
        {
            if (_large != null) _large.MarkDirty();
            if (_small != null) _small.MarkDirty();
            if (_legend != null) _legend.Refresh();
        }

        public void SetLayerShown(bool on)
        {
            // Unchanged values return early, so only real changes mark the legend for saving.
            if (_layerShown == on) return;
            _layerShown = on;
            _legendDirty = true;
            MarkViewsDirty();
        }

        public void SetHidden(Kind k, bool hidden)
        {
            if (_hidden[(int)k] == hidden) return;
            _hidden[(int)k] = hidden;
            _legendDirty = true;
            MarkViewsDirty();
        }

        public void Shutdown()
        {
            // Saves and clears the data first, then destroys the views and removes the right-click
            // hook.
            Unload();
            DestroyViews();
        }

        // --------------------------------------------------------------
        // Diagnostics

        internal static string Line(Marker m)
        {
            // Example: a dim Tar marker at 12.34, -3 prints as "Tar 12.3 -3.0 dim".
            return m.Kind + " " + m.X.ToString("F1", CultureInfo.InvariantCulture) + " " + m.Z.ToString("F1", CultureInfo.InvariantCulture) + (m.Dim ? " dim" : "");
        }

        /// <summary>
        /// Counts the Scan calls that got past the minimap and scene checks.
        /// </summary>
        public int Scans { get; private set; }
        public float LastScanMs { get; private set; }
        public string LastLoadNote { get; private set; }
    }
}
