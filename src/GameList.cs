/*
 * Classifies machine records as arcade video games, counts their screens, strips leading articles
 * from titles for first-letter grouping, and finds each game's icon rectangle in the asset cache,
 * caching the result on the Game itself. It also holds the control's state for Direct2D rendering,
 * art loading, overlays, toasts, grid layout and scrolling, plus Win32 imports for keyboard
 * translation and rich-text scroll positions. Setting SelectedGame updates SelectedRow, scrolls or
 * centers the view, repaints and debounces art loading. Setting Filter starts an asynchronous
 * refilter that tries to restore the selection, and a one-shot timer clears each toast that
 * ShowToast raises.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IV_Play.Data.Models;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;


namespace IV_Play
{
    public partial class GameList : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Win32 wheel message ids, named so raw window messages can be matched without magic
        /// numbers.
        /// </summary>
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WM_POINTERWHEEL = 0x024E;

        #region Private fields
        /// <summary>
        /// Area the current artwork occupies, kept in control pixels; Empty until a layout has been
        /// computed.
        /// </summary>
        private System.Drawing.RectangleF _imageArea = System.Drawing.RectangleF.Empty;
        private GameListSearch _search = null;
        private IV_Play.Data.Models.Game _selectedGame = null;
        private InfoParser _mameInfoDat = null;
        private InfoParser _historyDat = null;
        private AssetCache _assetCache = null;
        private ArtCache _artCache = null;
        private ID2D1Bitmap _currentArtImage = null;
        private ID2D1Bitmap _d2dBackground = null;
        private ID2D1BitmapBrush _d2dBackgroundBrush = null;
        private IV_Play.Data.Models.Game _currentSystemProvider = null;
        private bool _centerNextSelection = false;
        private bool _debugMode = false;
        private bool _dataLoaded = false;
        private bool _hasGamelistFocus = false;
        /// <summary>
        /// Task source for the first artwork load, so code can await that load finishing once
        /// rather than poll for it.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<bool> _initialArtLoadTcs;
        private System.Windows.Forms.Timer _iconFadeInTimer;
        private float _iconOpacity;
        private bool _isIconFading = false;
        private bool _isDirectXReady;
        private bool _isDisposed;
        private ID2D1Bitmap _nextArtImage = null;
        private string _nextInfoText = null;
        private bool _artChanged = false;
        /// <summary>
        /// Counter for artwork loads. Compared with a captured value, it lets a load that finishes
        /// late tell whether a newer one has superseded it.
        /// </summary>
        private long _artLoadTicket = 0;
        private bool _isArtFallbackActive = false;
        private bool _isDisplayingNonWorkingSnap;
        
        private System.Windows.Forms.RichTextBox _infoTextBox;
        private System.Windows.Forms.Panel _infoPanel;
        private bool _suppressTextViewFocus = false;
        private bool _giveFocusToTextViewOnUpdate = false;
        private bool _suppressArtUpdate = false;
        /// <summary>
        /// Cancellation source for the artwork load in flight; null when no load is pending.
        /// </summary>
        private System.Threading.CancellationTokenSource _artLoadCts = null;
        private bool _isDatOverlayActive = false;
        private bool _isLogOverlayActive = false;
        private bool _isConfigOverlayActive = false;
        private System.Windows.Forms.Form _logOverlayForm = null;
        private System.Windows.Forms.Form _configOverlayForm = null;
        private int _datOverlaySizeState = 1;
        private int _datOverlayCurrentDatIndex = 0;
        private System.Windows.Forms.Form _mameErrorOverlayForm = null;
        private string _toastText = null;
        private System.Drawing.Color _toastColor;
        private DateTime _toastStartTime;
        private bool _toastActive = false;
        private System.Windows.Forms.Timer _toastTimer;
        /// <summary>
        /// Grid layout metrics in pixels; zero until the grid has been measured.
        /// </summary>
        private int _gridColumns = 0;
        private int _gridRows = 0;
        private int _gridCellWidth = 0;
        private int _gridCellHeight = 0;
        private int _gridScrollRowHeight = 0;
        private IDWriteTextFormat _gridTextFormat = null;
        private bool _showPerfOverlay = false;
        private IDWriteTextFormat _perfTextFormat = null;
        private ID2D1SolidColorBrush _perfTextBrush = null;
        private ID2D1SolidColorBrush _perfTextBackgroundBrush = null;
        private IV_Play.Data.Models.Game _gameToDrawZoomed = null;
        private Vortice.Mathematics.Rect _zoomedIconDestinationRect = new Vortice.Mathematics.Rect();
        private Vortice.Mathematics.Rect _zoomedIconCellRect = new Vortice.Mathematics.Rect();
        private bool _hideOverlayAfterNextRender = false;
        private string _currentMachineRegion = null;
        /// <summary>
        /// Vertical scroll offset and total content height in pixels. Together with the track
        /// rectangle they fix the thumb size and position.
        /// </summary>
        private int _scrollY = 0;
        private int _contentHeight = 0;
        private System.Drawing.RectangleF _scrollbarRect = System.Drawing.RectangleF.Empty;
        private System.Drawing.RectangleF _scrollThumbRect = System.Drawing.RectangleF.Empty;
        private bool _isDraggingThumb = false;
        /// <summary>
        /// Distance from the top of the thumb to the pointer when a drag starts, so the thumb does
        /// not jump to the cursor.
        /// </summary>
        private float _dragStartOffsetY = 0;
        private System.Windows.Forms.ToolTip _artInfoTooltip = null;
        private System.Windows.Forms.Timer _artTooltipHideTimer = null;
        private bool _isArtTooltipVisible = false;
        private string _currentArtPathForTooltip = null;
        
        /// <summary>
        /// RGBA floats from 0 to 1. The active colour is lighter and more opaque (0.5 and 0.8
        /// against 0.3 and 0.7), so a hovered or dragged thumb stands out.
        /// </summary>
        private Color4 _scrollThumbColor = new Color4(0.3f, 0.3f, 0.3f, 0.7f);
        private Color4 _scrollThumbActiveColor = new Color4(0.5f, 0.5f, 0.5f, 0.8f);

        // Direct3D 11 & Direct2D Graphics
        private ID3D11Device      _d3dDevice;
        private ID3D11DeviceContext _d3dContext;
        private IDXGISwapChain1    _swapChain;
        private IDXGIAdapter3      _dxgiAdapter;
        private ID2D1Factory1      _d2dFactory;
        private ID2D1Device        _d2dDevice;
        private ID2D1DeviceContext  _d2dContext;
        private ID2D1Bitmap1       _d2dTargetBitmap;

        // DirectWrite & Brushes
        private IDWriteFactory      _dwriteFactory;
        private ID2D1SolidColorBrush _textBrush;
        private ID2D1SolidColorBrush _cloneTextBrush;
        private ID2D1SolidColorBrush _favoriteTextBrush;
        private ID2D1SolidColorBrush _nonworkingTextBrush;
        private ID2D1SolidColorBrush _highlightTextBrush;
        private ID2D1SolidColorBrush _borderBrush;
        private ID2D1BitmapBrush    _horizontalScanlineBrush;
        private ID2D1BitmapBrush    _verticalScanlineBrush;
        private ID2D1SolidColorBrush _scrollbarTrackBrush;
        private ID2D1SolidColorBrush _scrollThumbBrush;
        private ID2D1SolidColorBrush _scrollThumbActiveBrush;
        private IDWriteTextFormat _textFormat;
        private IDWriteTextFormat _textFormatRight;
        private IDWriteTextFormat _toastTextFormat;
        private ID2D1Bitmap       _iconAtlasGpu;
        private ID2D1Bitmap       _nonWorkingOverlayGpu;
        private CancellationTokenSource _datPreloadCts;
        #endregion

        /// <summary>
        /// Designer container; holds disposable components that the designer adds.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Public properties

        /// <summary>
        /// Sends a window message with plain pointer arguments, for messages such as WM_SETREDRAW
        /// whose arguments are scalars.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Overload that passes a POINT by reference, as EM_GETSCROLLPOS and EM_SETSCROLLPOS
        /// require: the rich text control writes into, or reads from, that point.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, ref POINT lParam);
        /// <summary>
        /// Turns a virtual key, its scan code and a 256-byte keyboard state into the characters
        /// that key would type, written into the buffer.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszBuff, int cchBuff, uint wFlags);
        /// <summary>
        /// Fills a 256-byte array with the state of every virtual key, for use with ToUnicode.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool GetKeyboardState(byte[] lpKeyState);
        /// <summary>
        /// Converts between virtual-key codes and scan codes, as the map type argument selects.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint MapVirtualKey(uint uCode, uint uMapType);
        /// <summary>
        /// Decimal forms of WM_USER (0x400) plus 221 and plus 222, the rich edit messages that read
        /// and set the scroll position.
        /// </summary>
        private const int EM_GETSCROLLPOS = 1245;
        private const int EM_SETSCROLLPOS = 1246;
        private const int WM_SETREDRAW = 0x000B;

        /// <summary>
        /// Gets or sets a value indicating whether the Control key was pressed down within the child control.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Boolean ControlKeyPressed { get; set; }

        /// <summary>
        /// Determines whether a given Machine record qualifies as an arcade game.
        /// </summary>
        public static bool IsArcadeVideoGame(IV_Play.Data.Models.Machine m)
        {
            // Non-arcade, mechanical and BIOS machines are rejected before any inclusion rule, so
            // no include list can bring them back.
            if (!m.IsArcade) return (false);
            if (m.IsMechanical.Equals("yes", StringComparison.OrdinalIgnoreCase)) return (false);
            if (m.IsBios.Equals("yes", StringComparison.OrdinalIgnoreCase)) return (false);

            // Include check first
            if (IncludedArcadeGames.Contains(m.Name)) return (true);
            // Manufacturer and driver matches are case-insensitive substring tests. A short entry
            // such as a single word therefore matches any manufacturer or source file that
            // contains it.
            if (m.Manufacturer != null && IncludedArcadeManufacturers.Any(manufacturer => m.Manufacturer.IndexOf(manufacturer, StringComparison.OrdinalIgnoreCase) >= 0)) return (true);
            if (m.SourceFile != null && IncludedArcadeDrivers.Any(driver => m.SourceFile.IndexOf(driver, StringComparison.OrdinalIgnoreCase) >= 0)) return (true);
            // A combo matches only when the manufacturer and the source file each contain their
            // part, which lets a driver be included for one manufacturer without including the
            // whole driver.
            if (m.Manufacturer != null && m.SourceFile != null &&
                IncludedArcadeCombos.Any(combo =>
                    m.Manufacturer.IndexOf(combo.Manufacturer, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    m.SourceFile.IndexOf(combo.Driver, StringComparison.OrdinalIgnoreCase) >= 0))
                return (true);
            // Every inclusion rule runs before any exclusion, so a machine that both lists match
            // is kept. The order of these two groups decides overlapping cases.
            if (m.Description != null && IncludedDescriptionKeywords.Any(keyword => m.Description.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)) return (true);

            // Exclusions
            if (m.FeaturesInfo != null)
            {
                // string.Contains is ordinal, so these four feature words match case-sensitively,
                // unlike the IndexOf tests around them.
                if(m.FeaturesInfo.Contains("payout") ||
                   m.FeaturesInfo.Contains("medal") ||
                   m.FeaturesInfo.Contains("ticket") ||
                   m.FeaturesInfo.Contains("redemption"))
                {
                    return (false);
                }
            }
            if (m.InputInfo != null)
            {
                // Input descriptions that mention gambling or mahjong controls reject the machine,
                // whatever its manufacturer or driver.
                if (m.InputInfo.IndexOf("gambling", StringComparison.OrdinalIgnoreCase) >= 0) return (false);
                if (m.InputInfo.IndexOf("mahjong", StringComparison.OrdinalIgnoreCase) >= 0) return (false);
            }
            if (m.Description != null && ExcludedDescriptionKeywords.Any(keyword => m.Description.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)) return (false);
            if (m.Manufacturer != null && ExcludedArcadeManufacturers.Any(driver => m.Manufacturer.IndexOf(driver, StringComparison.OrdinalIgnoreCase) >= 0)) return (false);
            if (m.SourceFile != null && ExcludedArcadeDrivers.Any(driver => m.SourceFile.IndexOf(driver, StringComparison.OrdinalIgnoreCase) >= 0)) return (false);
            // Exact name exclusion comes after the substring rules; any one of these tests
            // returning false is enough to drop the machine.
            if (ExcludedArcadeGames.Contains(m.Name)) return (false);
            if (m.Manufacturer != null && m.SourceFile != null &&
                ExcludedArcadeCombos.Any(combo =>
                    m.Manufacturer.IndexOf(combo.Manufacturer, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    m.SourceFile.IndexOf(combo.Driver, StringComparison.OrdinalIgnoreCase) >= 0))
                return (false);

            // A machine that matches no inclusion and no exclusion rule counts as an arcade video
            // game by default.
            return (true);
        }

        /// <summary>
        /// Counts the number of screens (one per line of display info) reported by the <paramref name="m"/> Machine, and returns
        /// true if it is equal to or higher than <paramref name="count"/>.
        /// </summary>
        public static bool MachineHasAtLeastScreens(IV_Play.Data.Models.Machine m, int count)
        {
            // A null machine has no screens, so the answer is false for any count.
            if (m == null) return false;

            // One screen only needs non-empty display info, so no split is done. Because
            // DisplayInfo is the line source, any text at all counts as one screen.
            if(count == 1)
            {
                return string.IsNullOrEmpty(m.DisplayInfo) == false;
            }
            else
            {
                // Counts of zero or below also return false here when DisplayInfo is null or
                // empty.
                if (string.IsNullOrEmpty(m.DisplayInfo)) return false;
                
                // Blank lines are dropped before counting. For example "screen0\nscreen1\n" gives
                // two entries, so a count of 2 is true and a count of 3 is false.
                var screenLines = m.DisplayInfo.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                return screenLines.Count() >= count;
            }
        }

        /// <summary>
        /// Helper to extract the title without articles (The, A, An) for "First Letter" sorting
        /// </summary>
        internal static string NormalizeTitle(string title)
        {
            // Null and empty titles normalize to an empty string rather than null, so callers can
            // compare or sort the result directly.
            if (string.IsNullOrEmpty(title)) return "";
            
            // Only one article is removed and the space after it is required. "The Addams" becomes
            // "Addams", but "Theatre" and "Android" stay as they are.
            if (title.StartsWith("The ", StringComparison.OrdinalIgnoreCase))
                return title.Substring(4);
            if (title.StartsWith("A ", StringComparison.OrdinalIgnoreCase))
                return title.Substring(2);
            if (title.StartsWith("An ", StringComparison.OrdinalIgnoreCase))
                return title.Substring(3);
            
            return title;
        }

        private static char GetFirstCharNormalized(string title)
        {
            // '#' is the bucket for titles with no usable first letter or digit.
            if (string.IsNullOrEmpty(title)) return '#';
            
            int offset = 0;
            // Computes the same article offset as NormalizeTitle but reads the character in place,
            // without allocating a substring.
            if (title.StartsWith("The ", StringComparison.OrdinalIgnoreCase)) offset = 4;
            else if (title.StartsWith("A ", StringComparison.OrdinalIgnoreCase)) offset = 2;
            else if (title.StartsWith("An ", StringComparison.OrdinalIgnoreCase)) offset = 3;

            // A title that is only an article and a space, such as "The ", has nothing after the
            // offset and lands in '#'.
            if (offset >= title.Length) return '#';
            char c = title[offset];
            // Punctuation and symbols after the article go to '#'. Digits stay, so "the 3 Stooges"
            // gives '3' and "A-Team" gives 'A', because "A-" is not an article.
            if (!char.IsLetterOrDigit(c)) return '#';
            
            // Upper-casing makes "pac" and "Pac" share the bucket 'P'.
            return char.ToUpper(c);
        }

        /// <summary>
        /// Returns the icon rectangle in the asset cache for a game, or Empty when there is no game
        /// or cache. The lookup path depends on the current view and on whether the game belongs to
        /// a system.
        /// </summary>
        private System.Drawing.Rectangle GetIconRectForGame(Game game)
        {
            if (game == null || _assetCache == null) return System.Drawing.Rectangle.Empty;

            // 1. Check cache first
            if (!game.CachedIconRect.IsEmpty) return game.CachedIconRect;

            System.Drawing.Rectangle iconRect = System.Drawing.Rectangle.Empty;

            // 2. High-Priority Lookups
            if (IsInSoftlistView && _currentSystemProvider != null)
            {
                // In the software list, a non-working game or a non-working host system gets the
                // non-working icon before any name lookup. A dedicated icon cannot override that
                // state.
                if (!game.Working || !_currentSystemProvider.Working)
                {
                    game.CachedIconRect = _assetCache.DefaultNonWorkingIconRect;
                    return game.CachedIconRect;
                }

                // Software list order: "provider/game", then "provider/clone parent", then the
                // provider's own icons. For provider "sys" and game "foo" cloned from "bar", the
                // keys are "sys/foo", "sys/bar", then "sys".
                iconRect = _assetCache.GetIconRect($"{_currentSystemProvider.Name}/{game.Name}");
                if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }

                if (!string.IsNullOrEmpty(game.Cloneof))
                {
                    iconRect = _assetCache.GetIconRect($"{_currentSystemProvider.Name}/{game.Cloneof}");
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }

                // Software List Fallback Hierarchy: Provider -> Clone -> Parent
                if (!string.IsNullOrEmpty(_currentSystemProvider.Name))
                {
                    iconRect = _assetCache.GetIconRect(_currentSystemProvider.Name);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }
                if (!string.IsNullOrEmpty(_currentSystemProvider.Cloneof))
                {
                    iconRect = _assetCache.GetIconRect(_currentSystemProvider.Cloneof);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }
                if (!string.IsNullOrEmpty(_currentSystemProvider.Romof))
                {
                    iconRect = _assetCache.GetIconRect(_currentSystemProvider.Romof);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }
                // Last provider-name attempt before the default icons are used.
                iconRect = _assetCache.GetIconRect(_currentSystemProvider.Name);
                if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
            }
            else if (!string.IsNullOrEmpty(game.SystemName))
            {
                // Parent/Host System Rendering
                // Lookup Hierarchy: Device -> Device Clone -> Device Parent -> HOST -> HOST Parent

                string parentSystemName = game.ParentSystemName;
                string parentOfParentName = null;
                string parentRomofName = null;
                Machine parentMachine = null;
                if (!string.IsNullOrEmpty(parentSystemName))
                {
                    // Linear scan of every machine; a name that is not found leaves parentMachine
                    // null and skips the parent-based steps.
                    parentMachine = IV_Play.Data.DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == parentSystemName);
                    if (parentMachine != null)
                    {
                        parentOfParentName = parentMachine.CloneOf;
                        parentRomofName = parentMachine.RomOf;
                    }
                }

                // A non-working device, or a device whose parent machine is non-working, shows the
                // non-working icon straight away.
                if (!game.Working || (parentMachine != null && !parentMachine.Working))
                {
                    game.CachedIconRect = _assetCache.DefaultNonWorkingIconRect;
                    return game.CachedIconRect;
                }

                // 1. Exact System/Game match
                iconRect = _assetCache.GetIconRect($"{game.SystemName}/{game.Name}");
                if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }

                // 2. Cloneof in system folder
                if (!string.IsNullOrEmpty(game.Cloneof))
                {
                    iconRect = _assetCache.GetIconRect($"{game.SystemName}/{game.Cloneof}");
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }

                // 3. Parent's Parent System lookup (if parent is a clone)
                if (!string.IsNullOrEmpty(parentOfParentName))
                {
                    // Steps 3 and 3.5 retry the device's own name and its clone parent under the
                    // folders of the parent system's CloneOf and RomOf names.
                    iconRect = _assetCache.GetIconRect($"{parentOfParentName}/{game.Name}");
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }

                    if (!string.IsNullOrEmpty(game.Cloneof))
                    {
                        iconRect = _assetCache.GetIconRect($"{parentOfParentName}/{game.Cloneof}");
                        if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                    }
                }

                // 3.5. Parent's Romof lookup (if parent is a clone)
                if (!string.IsNullOrEmpty(parentRomofName))
                {
                    iconRect = _assetCache.GetIconRect($"{parentRomofName}/{game.Name}");
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }

                    if (!string.IsNullOrEmpty(game.Cloneof))
                    {
                        iconRect = _assetCache.GetIconRect($"{parentRomofName}/{game.Cloneof}");
                        if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                    }
                }

                // 4. Parent system name and its parent/romof
                if (!string.IsNullOrEmpty(parentSystemName))
                {
                    // Step 4 falls back to the plain icon of the parent system, then of that
                    // system's clone parent, then of its ROM parent.
                    iconRect = _assetCache.GetIconRect(parentSystemName);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }
                if (!string.IsNullOrEmpty(parentOfParentName))
                {
                    iconRect = _assetCache.GetIconRect(parentOfParentName);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }
                if (!string.IsNullOrEmpty(parentRomofName))
                {
                    iconRect = _assetCache.GetIconRect(parentRomofName);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                }

                // 5. COMPATIBILITY FALLBACK: Host Machine Lookup
                if (!string.IsNullOrEmpty(game.SystemName) && 
                    IV_Play.Data.DatabaseManager.DeviceToHostMap.TryGetValue(game.SystemName, out var hostMachineName))
                {
                    // Try exact host name icon
                    iconRect = _assetCache.GetIconRect(hostMachineName);
                    if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }

                    // Host's parent/romof if host is a clone
                    var hostMachine = IV_Play.Data.DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == hostMachineName);
                    if (hostMachine != null)
                    {
                        if (!string.IsNullOrEmpty(hostMachine.CloneOf))
                        {
                            iconRect = _assetCache.GetIconRect(hostMachine.CloneOf);
                            if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                        }
                        if (!string.IsNullOrEmpty(hostMachine.RomOf))
                        {
                            iconRect = _assetCache.GetIconRect(hostMachine.RomOf);
                            if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
                        }
                    }
                }

                // 6. SystemName Fallback
                iconRect = _assetCache.GetIconRect(game.SystemName);
                if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return iconRect; }
            }
            else
            {
                // Main List / Arcade Lookups
                iconRect = _assetCache.GetIconRect(game.Name);
                if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return game.CachedIconRect; }

                if (!game.Working)
                {
                    game.CachedIconRect = _assetCache.DefaultNonWorkingIconRect;
                    return game.CachedIconRect;
                }

                // Clone lookup with Romof fallback
                if (game.IsClone)
                {
                    // ?? falls back to Romof only when Cloneof is null. An empty Cloneof is kept
                    // and then skipped by the emptiness check.
                    string cloneTarget = game.Cloneof ?? game.Romof;
                    if (!string.IsNullOrEmpty(cloneTarget))
                    {
                        iconRect = _assetCache.GetIconRect(cloneTarget);
                        if (!iconRect.IsEmpty) { game.CachedIconRect = iconRect; return game.CachedIconRect; }
                    }
                }
            }

            // 3. Fallback to spec classification (parent/clone defaults)
            if (IsInSoftlistView && _currentSystemProvider != null && !_currentSystemProvider.Working)
            {
                game.CachedIconRect = _assetCache.DefaultNonWorkingIconRect;
                return game.CachedIconRect;
            }

            // Device games whose icon was not found take the parent or clone default, unless their
            // parent machine is non-working.
            if (!string.IsNullOrEmpty(game.SystemName))
            {
                // Check if the device's parent is non-working
                Machine parent = !string.IsNullOrEmpty(game.ParentSystemName) ? IV_Play.Data.DatabaseManager.AllMachines.FirstOrDefault(m => m.Name == game.ParentSystemName) : null;
                if (parent != null && !parent.Working)
                {
                    game.CachedIconRect = _assetCache.DefaultNonWorkingIconRect;
                    return game.CachedIconRect;
                }
                else
                {
                    // Default classifications for missing devices in working systems
                    game.CachedIconRect = game.IsParent ? _assetCache.DefaultParentIconRect : _assetCache.DefaultCloneIconRect;
                    return game.CachedIconRect;
                }
            }

            // Main-list games with no icon and not working were already given the non-working icon
            // earlier in this method, so control reaches this check mainly through the paths
            // above.
            if (!game.Working)
            {
                game.CachedIconRect = _assetCache.DefaultNonWorkingIconRect;
                return game.CachedIconRect;
            }

            // Working games with no named icon get the generic parent or clone icon, based on
            // IsParent.
            game.CachedIconRect = game.IsParent ? _assetCache.DefaultParentIconRect : _assetCache.DefaultCloneIconRect;
            return game.CachedIconRect;
        }

        /// <summary>
        /// Gets the interval of the toast timer, or 2000 when no timer exists.
        /// </summary>
        [Browsable(false)]
        public int ToastTimerInterval
        {
            get { return _toastTimer?.Interval ?? 2000; }
        }
        #endregion
        #region Public methods
        /// <summary>
        /// One-shot: the tick stops the timer, hides the toast and requests a repaint that draws
        /// the view without it.
        /// </summary>
        private void ToastTimer_Tick(object sender, EventArgs e)
        {
            _toastTimer.Stop();
            _toastActive = false;
            InvalidateView();
        }
        /// <summary>
        /// Letters, digits, '.' and '_' pass through as they are. Backslash and braces are
        /// backslash-escaped. Every other character becomes an RTF hex escape, so for example "a b"
        /// becomes "a\'20b"; above 255 it becomes an RTF Unicode escape, "\u8482?" for the trade
        /// mark sign.
        /// </summary>
        private static string EscapeForRtf(string text)
        {
            // Builds the escaped text in one pass over the input characters, so the output length
            // grows only by the escape sequences.
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '{':  sb.Append(@"\{"); break;
                    case '}':  sb.Append(@"\}"); break;
                    default:
                        // Accented letters also pass here, because char.IsLetterOrDigit is
                        // Unicode-aware.
                        if (char.IsLetterOrDigit(c) || c == '.' || c == '_')
                        {
                            sb.Append(c);
                        }
                        else
                        {
                            sb.Append(c > 255 ? "\\u" + (short)c + "?" : "\\'" + ((int)c).ToString("x2"));
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        public void ShowToast(string message, System.Drawing.Color? overrideColor = null)
        {
            // Stopping before Start restarts the interval, so a toast shown while another is
            // visible replaces it and gets the full duration.
            _toastTimer.Stop();
            _toastText = message;
            var toastColor = overrideColor ?? SettingsManager.game_list_color;
            // Colours are compared with ToArgb because Color equality also compares the named
            // state, and Color.Black would not equal an identical ARGB value. A black toast on the
            // Black theme becomes Gainsboro; a white one on the White theme becomes black.
            if (SettingsManager.gamelist_theme.Equals("Black", StringComparison.OrdinalIgnoreCase))
            {
                if (toastColor.ToArgb() == System.Drawing.Color.Black.ToArgb()) toastColor = System.Drawing.Color.Gainsboro;
            }
            else if (SettingsManager.gamelist_theme.Equals("White", StringComparison.OrdinalIgnoreCase))
            {
                if (toastColor.ToArgb() == System.Drawing.Color.White.ToArgb()) toastColor = System.Drawing.Color.Black;
            }
            _toastColor = toastColor;
            // The start time is recorded when the toast is shown, separately from the timer that
            // clears it.
            _toastStartTime = System.DateTime.Now;
            _toastActive = true;
            _toastTimer.Start();
            InvalidateView();
        }

        #region Public events
        public event Action<string> TitleChanged;

        public event Action<int> FavoritesCountChanged;
        public static event Action<bool> FilteringInProgress;
        public event Action<string> DatBuilding;

        public event EventHandler RenderComplete;
        #endregion

        /// <summary>
        /// Initializes the DirectX rendering resources, creating the window handle first if needed.
        /// </summary>
        public void InitializeGraphics()
        {
            // The designer host has no real rendering surface, so DirectX setup is skipped there.
            if (DesignMode)
            {
                return;
            }

            // Ensure window handle is created before initializing DirectX
            if (!IsHandleCreated)
                CreateControl();

            // Only the DirectX setup is timed, and the time is recorded with the startup profiler
            // under "DirectX Init".
            var dxSw = Stopwatch.StartNew();
            InitializeDirectX();
            dxSw.Stop();
            IV_Play.Classes.StartupProfiler.AddEvent("DirectX Init", dxSw.ElapsedMilliseconds);
        }
        #endregion

        /// <summary>
        /// Gets whether the full-window DAT overlay is currently visible.
        /// </summary>
        public bool IsDatOverlayActive
        {
            get
            {
                return _isDatOverlayActive;
            }
        }

        /// <summary>
        /// Gets or sets the background image for the child control.
        /// </summary>	
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override System.Drawing.Image BackgroundImage
        {
            get
            {
                return (base.BackgroundImage);
            }
            set
            {
                // The base image is stored first, so the background resources and colour scheme
                // that follow are rebuilt after the new value is set; a repaint is then requested.
                base.BackgroundImage = value;
                CreateBackgroundResources();
                AdaptColorSchemeToBackground(value, true);
                InvalidateView();
            }
        }
        /// <summary>
        /// Indicates whether the Soft List grid is currently active.
        /// </summary>
        public bool IsInSoftlistView
        {
            get
            {
                // The software list view is defined by a system provider being set, and clearing
                // the provider leaves it. GetIconRectForGame reads this to choose its lookup path.
                return _currentSystemProvider != null;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool GridViewMode { get; set; } = false;

        /// <summary>
        /// Gets the number of games that are currently in view.
        /// </summary>
        [Browsable(false)]
        public int FilteredMachineCount { get; private set; }

        /// <summary>
        /// Gets or sets the game name filter for the control.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Filter
        {
            get
            {
                return (this._filter);
            }
            set
            {
                // Assigning the same filter text again does nothing, so repeated assignments do
                // not start repeated refilters.
                if (_filter == value) return;

                _filter = value;

                // Device games are restored by "System/Name" so a game with the same name under
                // another system is not picked; other games use their plain name.
                string restore = SelectedGame?.Name;
                if (SelectedGame != null && !string.IsNullOrEmpty(SelectedGame.SystemName))
                    restore = $"{SelectedGame.SystemName}/{SelectedGame.Name}";

                // The returned task is not awaited, so the setter returns before filtering
                // finishes and the results are applied later.
                FilterGamesAsync(gameNameToRestore: restore, saveCache: false);
            }
        }

        /// <summary>
        /// Resolves the name to restore into a Game, builds the filtered parent and desktop lists,
        /// then applies them with the same name so the selection can be found again.
        /// </summary>
        public async Task FilterGamesAsync(string gameNameToRestore = null, bool saveCache = false)
        {
            (List<Game> parents, List<Game> desktop) = await GenerateFilteredListsAsync(GetGameByName(gameNameToRestore), 
                null, 
                saveCache: saveCache);
            
            ApplyFilterResults(parents, desktop, gameNameToRestore);
        }

        /// <summary>
        /// Gets or sets the favorite game filter for the control.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public FavoritesMode FavoritesMode { get; set; }

        /// <summary>
        /// Gets the number of favorite games that are currently in the database.
        /// </summary>
        public int FavoritesCount
        {
            // Counts the favorites list as it is now, so the value follows the active filter.
            get { return _favoriteGameList.Count; }
        }

        public int TotalGamesInView
        {
            // Favorites and main list together; the result matches Count.
            get { return _favoriteGameList.Count + _mainGameList.Count; }
        }

        /// <summary>
        /// Gets or sets the art type for the control.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ArtType { get; set; } = 0;

        /// <summary>
        /// Gets or sets the currently selected game.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Game SelectedGame
        {
            get
            {
                return (_selectedGame);
            }
            set
            {
                // Reference equality means that assigning the same Game object again does not
                // rescroll, repaint or reload art. A different object with equal data still counts
                // as a change.
                if (ReferenceEquals(this._selectedGame, value)) return;

                this._selectedGame = value;
                if (this._selectedGame != null)
                {
                    // The row follows the game's own Index, so that Index must match its position
                    // in the current lists.
                    this.SelectedRow = this._selectedGame.Index;
                    // Centering is a one-shot request: the flag is cleared after use, so later
                    // selections only scroll the row into view.
                    if (_centerNextSelection)
                    {
                        CenterViewOnGame(this._selectedGame);
                        _centerNextSelection = false;
                    }
                    else
                    {
                        ScrollTo(this.SelectedRow);
                    }
                }
                else
                {
                    // No selection is stored as row -1, the same as the property's initial value.
                    this.SelectedRow = -1;
                }
                
                // Force repaint
                InvalidateView();
                
                // Debounce artwork loading to handle rapid cycling through the list
                if (!_suppressArtUpdate)
                    DebounceArtLoadAsync(); 
            }
        }

        /// <summary>
        /// Gets or sets the currently selected row.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectedRow { get; set; } = -1;

		/// <summary>
		/// Gets the count (number of rows) of the control.
		/// </summary>
		[Browsable(false)]
        public int Count { get { return _favoriteGameList.Count + _mainGameList.Count; } }

        /// <summary>
        /// Gets the count of records in the Machine database table.
        /// </summary>
        [Browsable(false)]
        public int ProgressCount
        {
            get
            {
                // Each read opens a new database context and runs a count query, and the context
                // is disposed when the read ends. Reading it in a loop repeats the query each
                // time.
                using (var context = IV_Play.Data.DatabaseManager.Instance.GetContext())
                {
                    return context.Machines.Count();
                }
            }
        }

        #region Properties

        /// <summary>
        /// Gets or sets the parent text color.
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        public System.Drawing.Color ParentColor { get; set; } = System.Drawing.Color.White;

        /// <summary>
        /// Gets or sets the clone text color.
        /// </summary>	
        [DefaultValue(typeof(System.Drawing.Color), "255,255,128")]
        public System.Drawing.Color CloneColor { get; set; } = System.Drawing.Color.FromArgb(255, 255, 128);

        /// <summary>
        /// Gets or sets the favorite text color.
        /// </summary>	
        [DefaultValue(typeof(System.Drawing.Color), "Aqua")]
        public System.Drawing.Color FavoriteColor { get; set; } = System.Drawing.Color.Aqua;

        /// <summary>
        /// Gets or sets the nonworking text color.
        /// </summary>	
        [DefaultValue(typeof(System.Drawing.Color), "Gray")]
        public System.Drawing.Color NonworkingColor { get; set; } = System.Drawing.Color.Gray;

        /// <summary>
        /// Gets or sets the border image width.
        /// </summary>	
        [DefaultValue(11)]
        public int BorderWidth { get; set; } = 11;

        /// <summary>
        /// Gets or sets the border color.
        /// </summary>	
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        public System.Drawing.Color BorderColor { get; set; } = System.Drawing.Color.White;

        /// <summary>
        /// Gets or sets the art transparency value.
        /// </summary>	
        [DefaultValue(75)]
        public int ArtTransparency { get; set; } = 75;

        /// <summary>
        /// Gets or sets a value indicating whether to show the year.
        /// </summary>	
        [DefaultValue(true)]
        public bool ShowYear { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether to show the manufacturer.
        /// </summary>	
        [DefaultValue(true)]
        public bool ShowManufacturer { get; set; } = true;
        #endregion
    }
}
