/*
 * Builds and runs an in-game admin panel for listing map locations, viewing a restoration history
 * and sending restore requests, all drawn from code-defined coordinates on a Jötunn wood panel.
 * Tick polls the toggle key every frame; Open lazily builds the widgets once, then each tab,
 * category or paging click calls Request, which asks the network layer for a page. Responses
 * arrive asynchronously through the network events and repaint a fixed pool of row widgets.
 * Choosing Restore on a row fills the selection state, which drives the options strip until
 * OnConfirm sends the request and clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using ValheimLocationRestorer.Configuration;
using ValheimLocationRestorer.Core;
using ValheimLocationRestorer.Locations;
using ValheimLocationRestorer.Logic;
using ValheimLocationRestorer.Network;
using ValheimLocationRestorer.Restoration;
namespace ValheimLocationRestorer.UI
{
    internal sealed class UIManager
    {
        /// <summary>
        /// Widgets for one reusable table row. The location columns and the single history Line
        /// share the same vertical slot, and SetRowMode shows one set or the other; Data holds the
        /// row currently bound, or null when the slot is empty or shows history.
        /// </summary>
        private sealed class RowWidgets
        {
            public GameObject Root;
            public GameObject Name, Biome, Coords, Distance, State, Protection, Line;
            public UnityEngine.UI.Button View, Restore;
            public LocationRow Data;
        }

        private const float Width = 1000f;
        private const float Height = 700f;
        /// <summary>
        /// Number of row slots built once in Build; any page rows beyond this count are not shown.
        /// </summary>
        private const int Rows = 12;
        /// <summary>
        /// Layout values are pixels from the panel's top-left corner, with y growing downward;
        /// TopLeftCenter converts them to Unity's coordinates.
        /// </summary>
        private const float RowTop = 175f;
        private const float RowHeight = 30f;

        private readonly ConfigurationManager _config;
        private readonly Network.NetworkManager _network;
        private readonly List<RowWidgets> _rows = new List<RowWidgets>();
        private readonly List<KeyValuePair<int, UnityEngine.UI.Button>> _categoryButtons = new List<KeyValuePair<int, UnityEngine.UI.Button>>();
        private readonly List<KeyValuePair<RestorationMode, UnityEngine.UI.Button>> _modeButtons = new List<KeyValuePair<RestorationMode, UnityEngine.UI.Button>>();
        private readonly List<KeyValuePair<ElementClass, UnityEngine.UI.Button>> _classButtons = new List<KeyValuePair<ElementClass, UnityEngine.UI.Button>>();

        private GameObject _panel, _title, _header, _pageLabel, _status, _selectedLabel;
        private UnityEngine.UI.Button _exteriorButton, _interiorButton;
        private GameObject _optionsRoot, _customRoot;
        private bool _historyTab;
        /// <summary>
        /// -1 selects every category; other values are LocationCategory cast to int and are sent
        /// unchanged in the list request.
        /// </summary>
        private int _category = -1;
        /// <summary>
        /// Zero-based page index; the page label adds one for display, and incoming pages overwrite
        /// it with the index the server returned.
        /// </summary>
        private int _page;
        private int _totalPages = 1;
        private LocationPage _lastPage;
        private LocationRow _selected;
        private RestorationMode _mode;
        /// <summary>
        /// Bit flags toggled with XOR by the custom class buttons; they are only sent when the mode
        /// is Custom.
        /// </summary>
        private ElementClass _customClasses = ElementClass.All;
        private bool _customExterior = true, _customInterior = true;

        public UIManager(ConfigurationManager config, Network.NetworkManager network)
        {
            _config = config;
            _network = network;
            // Each page or text response from the network raises one of these events and is routed
            // into the panel; handlers check IsOpen themselves, so replies that arrive while the
            // panel is hidden are dropped.
            _network.LocationPageReceived += OnLocationPage;
            _network.HistoryPageReceived += OnHistoryPage;
            _network.TextReceived += text => SetStatus(text);
        }

        public bool IsOpen => _panel != null && _panel.activeSelf;

        /// <summary>
        /// Called once per frame. The order matters: losing the local player force-closes, Escape
        /// closes before the toggle check, and the toggle key is ignored while chat, console, text
        /// input or the menu has focus so typing its letter does not toggle the panel.
        /// </summary>
        public void Tick()
        {
            if (Player.m_localPlayer == null)
            {
                if (IsOpen) Close();
                return;
            }
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            if (TextInputBusy()) return;
            if (_config.UiToggleKey.Value.IsDown()) Toggle();
        }

        private static bool TextInputBusy()
        {
            // Any exception from these game queries is logged at debug level and treated as not
            // busy, so the toggle key keeps working.
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
            }
            catch (Exception ex) { Core.Log.Debug("TextInputBusy: " + ex.Message); }
            return false;
        }

        public void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        /// <summary>
        /// Allows everyone when server permission checks are off and always allows the host;
        /// otherwise asks Jötunn's synchronization manager for the admin flag, and treats an
        /// exception as no permission.
        /// </summary>
        private static bool LocalPlayerMayAdmin(ConfigurationManager config)
        {
            if (!config.ValidateServerPermissions.Value) return true;
            if (GameApi.IsServer) return true;
            try { return SynchronizationManager.Instance.PlayerIsAdmin; }
            catch { return false; }
        }

        public void Open()
        {
            if (!GameApi.InWorld) return;
            if (!LocalPlayerMayAdmin(_config))
            {
                GameApi.ShowLocalCenterMessage(Texts.Get("no.permission"));
                return;
            }
            // The panel is built only on first open; if Build fails, _panel stays null and the
            // next Open tries again.
            if (_panel == null && !Build()) return;
            _panel.SetActive(true);
            // Input blocking is turned on here and turned off in Close only when the panel was
            // actually visible, so one block always pairs with one unblock.
            GUIManager.BlockInput(true);
            RefreshTexts();
            Request();
        }

        public void Close()
        {
            if (_panel == null) return;
            if (_panel.activeSelf) GUIManager.BlockInput(false);
            _panel.SetActive(false);
        }

        public void Destroy()
        {
            // Close runs first so input is unblocked before the panel object goes away; clearing
            // the lists lets a later Open rebuild everything from scratch.
            Close();
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            _rows.Clear();
            _categoryButtons.Clear();
            _modeButtons.Clear();
            _classButtons.Clear();
        }

        private bool Build()
        {
            // Without Jötunn's GUI manager or its front canvas there is nowhere to attach the
            // panel, so Build returns false and Open stays a no-op.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                Core.Log.Warn("GUI do Jötunn indisponível; painel não criado.");
                return false;
            }
            try
            {
                // Centred on the screen via (0.5, 0.5) anchors, 1000 by 700.
                _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Width, Height, true);
                _panel.name = "ValheimLocationRestorerPanel";
                var panel = _panel.transform;

                _title = Label(panel, 20f, 12f, 960f, 36f, Texts.Get("title"), 26, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);

                Btn(panel, 20f, 55f, 140f, 32f, Texts.Get("tab.locations"), () => { _historyTab = false; _page = 0; Request(); });
                Btn(panel, 170f, 55f, 140f, 32f, Texts.Get("tab.history"), () => { _historyTab = true; _page = 0; Request(); });
                // Asks for a rescan of all locations and then immediately requests the current
                // page; that page may be returned before the rescan has finished.
                Btn(panel, 320f, 55f, 140f, 32f, Texts.Get("refresh"), () => { _network.RequestRescan("all"); Request(); });
                Btn(panel, 840f, 55f, 140f, 32f, Texts.Get("close"), Close);

                float x = 20f;
                AddCategoryButton(panel, ref x, -1, Texts.Get("all"));
                foreach (LocationCategory category in LocationCategoryNames.Restorable)
                    AddCategoryButton(panel, ref x, (int)category, Texts.Category(category));

                _header = Label(panel, 20f, 140f, 960f, 28f, "", 15, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);

                // Rows are stacked every 30 pixels from y = 175, so with 12 rows the last one
                // starts at 175 + 11 * 30 = 505.
                for (int i = 0; i < Rows; i++)
                    _rows.Add(BuildRow(panel, RowTop + i * RowHeight));

                // The footer sits just below the last row: 175 + 12 * 30 + 6 = 541. The options
                // strip is placed 38 pixels lower, at 579.
                float footerY = RowTop + Rows * RowHeight + 6f;
                Btn(panel, 20f, footerY, 130f, RowHeight, Texts.Get("prev"),
                    () => { if (_page > 0) { _page--; Request(); } });
                _pageLabel = Label(panel, 160f, footerY, 200f, RowHeight, "", 15, Color.white, TextAnchor.MiddleCenter);
                Btn(panel, 370f, footerY, 130f, RowHeight, Texts.Get("next"),
                    () => { if (_page < _totalPages - 1) { _page++; Request(); } });

                BuildOptions(panel, footerY + 38f);

                _status = Label(panel, 20f, 660f, 960f, 30f, "", 14, Color.white, TextAnchor.MiddleLeft);
                // The panel is left hidden; Open is the one that shows it and blocks input.
                _panel.SetActive(false);
                return true;
            }
            catch (Exception ex)
            {
                Core.Log.Exception("Falha ao criar o painel", ex);
                // Removes whatever was partly built and empties the widget lists, so a later retry
                // does not add duplicate buttons to stale lists.
                if (_panel != null) UnityEngine.Object.Destroy(_panel);
                _panel = null;
                _rows.Clear();
                _categoryButtons.Clear();
                _modeButtons.Clear();
                _classButtons.Clear();
                return false;
            }
        }

        private void AddCategoryButton(Transform root, ref float x, int category, string label)
        {
            // Picking a category always switches back to the locations tab and returns to the
            // first page, because the old page index may not exist in the new filter.
            var b = Btn(root, x, 98f, 104f, RowHeight, label, () =>
            {
                _category = category; _page = 0; _historyTab = false; Request();
            });
            SetFontSize(b.gameObject, 12);
            _categoryButtons.Add(new KeyValuePair<int, UnityEngine.UI.Button>(category, b));
            // Buttons are 104 pixels wide, so moving 108 pixels per button leaves a 4-pixel gap.
            x += 108f;
        }

        private RowWidgets BuildRow(Transform root, float y)
        {
            var w = new RowWidgets();
            w.Name = Label(root, 20f, y, 230f, RowHeight, "", 14, Color.white, TextAnchor.MiddleLeft);
            w.Biome = Label(root, 255f, y, 90f, RowHeight, "", 13, Color.white, TextAnchor.MiddleLeft);
            w.Coords = Label(root, 350f, y, 120f, RowHeight, "", 13, Color.white, TextAnchor.MiddleLeft);
            w.Distance = Label(root, 475f, y, 65f, RowHeight, "", 13, Color.white, TextAnchor.MiddleLeft);
            w.State = Label(root, 545f, y, 110f, RowHeight, "", 13, Color.white, TextAnchor.MiddleLeft);
            w.Protection = Label(root, 660f, y, 160f, RowHeight, "", 13, Color.white, TextAnchor.MiddleLeft);
            // Spans the full row width over the location columns; it is only visible on the
            // history tab.
            w.Line = Label(root, 20f, y, 960f, RowHeight, "", 12, Color.white, TextAnchor.MiddleLeft);
            // The lambdas capture the widget set, not a row, so each click reads whichever
            // LocationRow is bound to the slot at that moment.
            w.View = Btn(root, 825f, y + 2f, 55f, RowHeight - 4f, Texts.Get("view"), () => OnView(w));
            w.Restore = Btn(root, 885f, y + 2f, 95f, RowHeight - 4f, Texts.Get("restore"), () => OnSelect(w));
            SetFontSize(w.View.gameObject, 12);
            SetFontSize(w.Restore.gameObject, 12);
            return w;
        }

        private void BuildOptions(Transform root, float y)
        {
            // Container for the selection and mode controls, stretched to the full panel so
            // children can use the same top-left coordinates as everything else; RefreshOptions
            // hides the whole container while nothing is selected.
            _optionsRoot = new GameObject("Options", typeof(RectTransform));
            _optionsRoot.transform.SetParent(root, false);
            Stretch(_optionsRoot);
            var options = _optionsRoot.transform;

            _selectedLabel = Label(options, 20f, y, 300f, RowHeight, "", 14, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);

            float x = 330f;
            foreach (RestorationMode mode in Enum.GetValues(typeof(RestorationMode)))
            {
                // In current C# each foreach iteration has its own mode variable, so every button
                // captures its own enum value.
                var b = Btn(options, x, y, 120f, RowHeight, ModeLabel(mode), () => { _mode = mode; RefreshOptions(); });
                SetFontSize(b.gameObject, 13);
                _modeButtons.Add(new KeyValuePair<RestorationMode, UnityEngine.UI.Button>(mode, b));
                x += 124f;
            }
            Btn(options, 830f, y, 70f, RowHeight, Texts.Get("confirm"), OnConfirm);
            Btn(options, 905f, y, 75f, RowHeight, Texts.Get("cancel"), () => { _selected = null; RefreshOptions(); });

            // Nested inside the options container, so it is hidden whenever the options are
            // hidden, and RefreshOptions also shows it only in Custom mode.
            _customRoot = new GameObject("Custom", typeof(RectTransform));
            _customRoot.transform.SetParent(options, false);
            Stretch(_customRoot);
            var custom = _customRoot.transform;
            float cy = y + 36f;
            float cx = 20f;
            foreach (var entry in new[]
            {
                new KeyValuePair<ElementClass, string>(ElementClass.Structures, "cls.structures"),
                new KeyValuePair<ElementClass, string>(ElementClass.Doors, "cls.doors"),
                new KeyValuePair<ElementClass, string>(ElementClass.Containers, "cls.containers"),
                new KeyValuePair<ElementClass, string>(ElementClass.Creatures, "cls.creatures"),
                new KeyValuePair<ElementClass, string>(ElementClass.Resources, "cls.resources"),
                new KeyValuePair<ElementClass, string>(ElementClass.DungeonLayout, "cls.layout"),
                new KeyValuePair<ElementClass, string>(ElementClass.Other, "cls.other"),
            })
            {
                // XOR turns one flag on or off: with All set, clicking Doors clears only the Doors
                // bit.
                var b = Btn(custom, cx, cy, 108f, 28f, Texts.Get(entry.Value), () => { _customClasses ^= entry.Key; RefreshOptions(); });
                SetFontSize(b.gameObject, 12);
                _classButtons.Add(new KeyValuePair<ElementClass, UnityEngine.UI.Button>(entry.Key, b));
                cx += 112f;
            }
            _exteriorButton = Btn(custom, cx, cy, 90f, 28f, Texts.Get("region.exterior"), () => { _customExterior = !_customExterior; RefreshOptions(); });
            _interiorButton = Btn(custom, cx + 94f, cy, 90f, 28f, Texts.Get("region.interior"), () => { _customInterior = !_customInterior; RefreshOptions(); });
            SetFontSize(_exteriorButton.gameObject, 12);
            SetFontSize(_interiorButton.gameObject, 12);
            // At build time _selected is null, so this call just hides the options strip.
            RefreshOptions();
        }

        /// <summary>
        /// Sends the request matching the current tab, category and page. The reply comes back
        /// later through the network events; until then the status line reads loading.
        /// </summary>
        private void Request()
        {
            SetStatus(Texts.Get("loading"));
            if (_historyTab) _network.RequestHistory(_page);
            else
            {
                // Distances in the list are relative to this position; Vector3.zero is used if the
                // player is gone.
                Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                _network.RequestList(_category, _page, position, false, string.Empty);
            }
            RefreshTexts();
        }

        private void OnLocationPage(LocationPage page)
        {
            // Replies for the wrong tab, or replies that arrive after closing, are ignored so they
            // cannot overwrite what is currently shown.
            if (!IsOpen || _historyTab) return;
            _lastPage = page;
            _page = page.Page;
            _totalPages = page.TotalPages;
            SetText(_header, string.Format("{0,-28} {1}        {2}          ",
                Texts.Get("col.name"), Texts.Get("col.biome"), Texts.Get("col.coords"))
                + Texts.Get("col.distance") + "     " + Texts.Get("col.state") + "              " + Texts.Get("col.protection"));
            for (int i = 0; i < _rows.Count; i++)
            {
                RowWidgets w = _rows[i];
                // Slots past the end of the page get null data and are hidden, so a short last
                // page leaves empty rows blank.
                LocationRow row = i < page.Rows.Count ? page.Rows[i] : null;
                w.Data = row;
                SetRowMode(w, false, row != null);
                if (row == null) continue;
                // The diamond prefix marks locations that have an interior, which is the only case
                // where Dungeon mode can be chosen.
                SetText(w.Name, (row.HasInterior ? "◆ " : "") + row.Name);
                SetText(w.Biome, row.Biome);
                SetText(w.Coords, string.Format("{0:0}, {1:0}", row.Position.x, row.Position.z));
                SetText(w.Distance, string.Format("{0:0} m", row.Distance));
                // The numeric condition is cast to its enum, and its name forms the text key, for
                // example a value naming Intact looks up cond.Intact.
                SetText(w.State, Texts.Get("cond." + ((LocationCondition)row.Condition)) + ActivitySuffix(row.Activity));
                var avail = (LocationAvailability)row.Availability;
                SetText(w.Protection, Texts.Get("avail." + avail.ToString()));
                SetColor(w.Protection, avail == LocationAvailability.Eligible ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.75f, 0.45f));
                // Restore can only be clicked for eligible rows; View stays available for every
                // row.
                w.Restore.interactable = avail == LocationAvailability.Eligible;
            }
            // Shown one-based with the total count, so page 0 of 3 with 57 results reads 1 / 3
            // (57).
            SetText(_pageLabel, string.Format("{0} / {1}  ({2})", page.Page + 1, page.TotalPages, page.Total));
            SetStatus(string.Empty);
            RefreshTexts();
        }

        private void OnHistoryPage(HistoryPage page)
        {
            if (!IsOpen || !_historyTab) return;
            _page = page.Page;
            _totalPages = page.TotalPages;
            SetText(_header, Texts.Get("tab.history"));
            for (int i = 0; i < _rows.Count; i++)
            {
                RowWidgets w = _rows[i];
                // History lines carry no location, so clearing Data makes View and Restore on
                // these slots do nothing.
                w.Data = null;
                bool visible = i < page.Lines.Count;
                SetRowMode(w, true, visible);
                if (visible) SetText(w.Line, page.Lines[i]);
            }
            SetText(_pageLabel, string.Format("{0} / {1}", page.Page + 1, page.TotalPages));
            SetStatus(string.Empty);
            // Any pending selection is dropped when history is shown, and RefreshOptions then
            // hides the options strip.
            _selected = null;
            RefreshOptions();
        }

        private static string ActivitySuffix(int activity)
        {
            // Adds a short activity note after the condition; idle or unknown values add nothing.
            switch ((LocationActivity)activity)
            {
                case LocationActivity.Queued: return " (fila)";
                case LocationActivity.Deferred: return " (adiado)";
                case LocationActivity.Restoring: return " (restaurando)";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Every slot switches between location columns and the history line; when visible is
        /// false, all of its widgets are hidden.
        /// </summary>
        private void SetRowMode(RowWidgets w, bool history, bool visible)
        {
            GameObject[] locationParts = { w.Name, w.Biome, w.Coords, w.Distance, w.State, w.Protection };
            foreach (var part in locationParts) part.SetActive(visible && !history);
            w.View.gameObject.SetActive(visible && !history);
            w.Restore.gameObject.SetActive(visible && !history);
            w.Line.SetActive(visible && history);
        }

        private void OnView(RowWidgets row)
        {
            if (row.Data == null) return;
            // The status line always shows the coordinates, and mentions the map only if ShowOnMap
            // reports that a marker was placed.
            bool marked = GameApi.ShowOnMap(row.Data.Position, row.Data.Name);
            SetStatus(string.Format("{0}: x={1:0} z={2:0}", row.Data.Name, row.Data.Position.x, row.Data.Position.z)
                + (marked ? " — mapa" : ""));
        }

        private void OnSelect(RowWidgets row)
        {
            if (row.Data == null) return;
            _selected = row.Data;
            // Dungeon mode only applies to locations with an interior, so a carried-over Dungeon
            // choice falls back to Complete for other locations.
            if (!_selected.HasInterior && _mode == RestorationMode.Dungeon) _mode = RestorationMode.Complete;
            RefreshOptions();
        }

        private void OnConfirm()
        {
            if (_selected == null) return;
            // The class filter applies only to Custom mode; every other mode sends all classes.
            // The exterior and interior flags are passed in every mode.
            ElementClass classes = _mode == RestorationMode.Custom ? _customClasses : ElementClass.All;
            _network.RequestRestore(_selected.Id, _mode, classes, _customExterior, _customInterior, false);
            SetStatus(Texts.Get("request.sent") + " " + _selected.Name + " — " + ModeLabel(_mode));
            // Selection is cleared right after sending, so a second click on Confirm cannot send
            // the same request again.
            _selected = null;
            RefreshOptions();
        }

        private void RefreshTexts()
        {
            // Highlights the active category in orange. On the history tab no category is
            // highlighted, even though _category keeps its value.
            foreach (var entry in _categoryButtons)
                SetColor(entry.Value.gameObject, !_historyTab && entry.Key == _category
                    ? GUIManager.Instance.ValheimOrange : Color.white);
        }

        private void RefreshOptions()
        {
            if (_optionsRoot == null) return;
            // Hides or shows the whole strip based on selection; the remaining updates only run
            // while a location is selected.
            _optionsRoot.SetActive(_selected != null);
            if (_selected == null) return;
            SetText(_selectedLabel, Texts.Get("selected") + ": " + _selected.Name);
            foreach (var entry in _modeButtons)
            {
                // The Dungeon mode button is disabled for locations without an interior, matching
                // the fallback in OnSelect.
                entry.Value.interactable = entry.Key != RestorationMode.Dungeon || _selected.HasInterior;
                SetColor(entry.Value.gameObject, entry.Key == _mode ? GUIManager.Instance.ValheimOrange : Color.white);
            }
            _customRoot.SetActive(_mode == RestorationMode.Custom);
            foreach (var entry in _classButtons)
                SetColor(entry.Value.gameObject, (_customClasses & entry.Key) != 0
                    ? GUIManager.Instance.ValheimOrange : new Color(0.55f, 0.55f, 0.55f));
            SetColor(_exteriorButton.gameObject, _customExterior ? GUIManager.Instance.ValheimOrange : new Color(0.55f, 0.55f, 0.55f));
            SetColor(_interiorButton.gameObject, _customInterior ? GUIManager.Instance.ValheimOrange : new Color(0.55f, 0.55f, 0.55f));
            // The interior toggle is disabled without an interior, but _customInterior keeps its
            // last value and is still sent by OnConfirm.
            _interiorButton.interactable = _selected.HasInterior;
        }

        private static string ModeLabel(RestorationMode mode)
        {
            // Any mode other than the first three gets the custom label.
            switch (mode)
            {
                case RestorationMode.Complete: return Texts.Get("mode.complete");
                case RestorationMode.Structural: return Texts.Get("mode.structural");
                case RestorationMode.Dungeon: return Texts.Get("mode.dungeon");
                default: return Texts.Get("mode.custom");
            }
        }

        private void SetStatus(string text)
        {
            if (_status != null) SetText(_status, text ?? string.Empty);
        }

        // ---- helpers ------------------------------------------------------

        private static Vector2 TopLeftCenter(float x, float y, float w, float h)
        {
            // Converts a top-left box into the centre position used with a top-left (0, 1) anchor,
            // flipping y because Unity UI y grows upward. For example, x = 20, y = 12, w = 960, h
            // = 36 gives (500, -30).
            return new Vector2(x + w / 2f, -(y + h / 2f));
        }

        private static GameObject Label(Transform parent, float x, float y, float w, float h, string text, int size, Color color, TextAnchor anchor)
        {
            var go = GUIManager.Instance.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                TopLeftCenter(x, y, w, h), GUIManager.Instance.AveriaSerifBold, size, color,
                true, Color.black, w, h, false);
            var t = go.GetComponent<UnityEngine.UI.Text>();
            // Text wraps inside the box width, and lines that do not fit its height are cut off
            // rather than spilling onto the rows below.
            if (t != null) { t.alignment = anchor; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate; }
            return go;
        }

        private static UnityEngine.UI.Button Btn(Transform parent, float x, float y, float w, float h, string text, Action onClick)
        {
            var go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
                TopLeftCenter(x, y, w, h), w, h);
            var button = go.GetComponent<UnityEngine.UI.Button>();
            // Every click handler runs inside try/catch, so an exception in panel logic is logged
            // and does not escape the Unity event callback.
            button.onClick.AddListener(() =>
            {
                try { onClick(); }
                catch (Exception ex) { Core.Log.Exception("UI", ex); }
            });
            return button;
        }

        private static void Stretch(GameObject go)
        {
            // Anchors at the parent's corners with zero offsets make this object exactly fill its
            // parent.
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        private static void SetText(GameObject go, string text)
        {
            if (go == null) return;
            // Uses a UnityEngine.UI.Text if one exists. Otherwise it uses reflection to find the
            // first child component with a public writable string property named text, so text
            // components of other types can be updated too.
            var t = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (t != null) { t.text = text; return; }
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                PropertyInfo prop = c.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null && prop.PropertyType == typeof(string) && prop.CanWrite)
                { prop.SetValue(c, text, null); return; }
            }
        }

        private static void SetColor(GameObject go, Color color)
        {
            if (go == null) return;
            var t = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (t != null) { t.color = color; return; }
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // Only components whose type name contains Text are considered, so the color
                // property on a button's background graphic is left unchanged.
                if (!c.GetType().Name.Contains("Text")) continue;
                PropertyInfo prop = c.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null && prop.PropertyType == typeof(Color) && prop.CanWrite)
                { prop.SetValue(c, color, null); return; }
            }
        }

        /// <summary>
        /// Same lookup as SetColor, but a reflected fontSize must be a float, so the int size is
        /// converted. A null object is not handled here.
        /// </summary>
        private static void SetFontSize(GameObject go, int size)
        {
            var t = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (t != null) { t.fontSize = size; return; }
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (!c.GetType().Name.Contains("Text")) continue;
                PropertyInfo prop = c.GetType().GetProperty("fontSize", BindingFlags.Public | BindingFlags.Instance);
                if (prop != null && prop.PropertyType == typeof(float) && prop.CanWrite)
                {
                    prop.SetValue(c, (float)size, null);
                    return;
                }
            }
        }
    }
}
