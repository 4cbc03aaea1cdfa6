/*
 * Shows and stores the bottom-bar print settings: a print-size choice, a button that opens the
 * print-conditions dialog, a language dropdown, one-time/continuous print radios and a print-alert
 * checkbox. The constructor builds the controls, fills the fixed lists and wires the handlers.
 * InitializeRuntimeSettings then loads the saved values through a lazily resolved
 * IUserSettingProvider and reveals the children, which start hidden. After that, each user action
 * writes straight back to the provider. A language change also switches the web view and
 * PrintOptions.TextLanguage, and _selectedLanguageCode decides whether the print radios are
 * enabled ("ko" disables them). Positions are not fixed: the Resize handler lays the children out
 * left to right, using the size dropdown's height as the reference.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AgentModel.Common;
using AgentModel.Interfaces;
using AgentModel.Model.NamedPipe;
using AgentModel.Model.WebView2Message.vo;
using AgentModel.Services;
using BeltaDex.Helpers;
using BeltaDex.UserControls;

namespace BeltaDex.CustomControls
{
    /// <summary>
    /// The host sets this control's size, because it is not docked and every vertical position is
    /// centered on its Height.
    /// </summary>
    public class BottomBarPanel : UserControl
    {
        /// <summary>
        /// The steps must run in this order: the separators first (readonly fields can only be
        /// assigned in a constructor), then InitializeComponent, which creates the children that
        /// the lines below use, and SetupTableLayout last, because it reparents all of them.
        /// </summary>
        public BottomBarPanel()
        {
            // Starts as "ko" so the first SelectLanguage below selects a code that exists in the
            // default list.
            _selectedLanguageCode = TEXT_LANGUAGE.ko.ToString();

            // Vertical separators are static visual elements; they are built
            // once here and only resized/moved during the layout pass.
            verticalLine1 = new System.Windows.Forms.Panel
            {
                Width     = 1,
                Height    = 36,
                BackColor = PdColors.Ink300,
            };
            verticalLine2 = new System.Windows.Forms.Panel
            {
                Width     = 1,
                Height    = 36,
                BackColor = PdColors.Ink300,
            };

            // Every child control is created here, so any font, text or handler assignment moved
            // above this call would hit a null field.
            InitializeComponent();
            BackColor = Color.Transparent;
            Dock = DockStyle.None;

            // Pin Malgun Gothic 9.75pt (DPI-adjusted) on the bottom-bar text.
            var bbpFont = new Font("Malgun Gothic", DpiHelper.GetDpiAdjustedFontSize(this, 9.75f));
            // One DPI-adjusted Font instance is shared by four controls and replaces the designer
            // fonts, including the button's 8.25pt Microsoft Sans Serif.
            sizeSelectionOptionLabel.Font = bbpFont;   // "사이즈 선택 옵션"
            sizeDropdownLabel.Font        = bbpFont;   // selected size option
            setPrintConditionsCustomButton.Font = bbpFont; // "조건 설정하기"
            languageLabel.Font            = bbpFont;   // "언어"
            // Re-sets the radio captions after InitializeComponent.
            printOneTimeRadio.Text        = "1회";     // "1회"
            printContinuousRadio.Text     = "지속";    // "지속"

            // Start with the default language list; the full list is loaded
            // from the local cache in ReloadLanguages.
            languageDropdown.SetLanguages(
                LanguageOptionProvider.Build(null).Select(o =>
                    new LanguageDropDown.LanguageOption
                    {
                        Code = o.Code,
                        DisplayName = o.DisplayName
                    }));
            // This selection runs before OnLanguageChanged is assigned on the next line, so it
            // does not reach the handler that persists and switches languages.
            languageDropdown.SelectLanguage(_selectedLanguageCode);

            // OnLanguageChanged is a delegate property, not an event, so this assignment replaces
            // any earlier handler rather than adding one.
            languageDropdown.OnLanguageChanged = LanguageDropdown_OnLanguageChanged;
            printAlertCheckBox.Label = "출력 시 알림 메시지 표시";
            // The checkbox also uses a single-delegate callback; every change is saved immediately
            // through SavePrintAlertSetting.
            printAlertCheckBox.OnCheckedChanged = PrintAlertCheckBox_OnCheckedChanged;

            // Click is used instead of CheckedChanged; the two handlers enforce mutual exclusion
            // themselves and skip disabled radios.
            printOneTimeRadio.Click += PrintOneTimeRadio_Click;
            printContinuousRadio.Click += PrintContinuousRadio_Click;

            // These exact strings are what SetSizeOption stores and what InitializeRuntimeSettings
            // looks up with IndexOf, so editing an item makes previously saved values stop
            // matching; the fallback literal there must also stay equal to the fourth item.
            sizeDropdown.Items.AddRange(new object[]
            {
                "조건에 따라 전산약봉투로 출력",
                "사이즈 확인/선택 후 출력",
                "A4 사이즈로만 출력",
                "전산약봉투 사이즈만 출력",
            });
            // The handler also fires when InitializeRuntimeSettings sets SelectedIndex, so loading
            // a value writes it straight back and refreshes the overlay label text.
            sizeDropdown.SelectedIndexChanged += SizeDropdown_SelectedIndexChanged;

            // Clicking the overlay label opens the dropdown.
            sizeDropdown.SelectedLabel  = sizeDropdownLabel;
            // The overlay label lies on top of the dropdown face and would otherwise swallow
            // clicks, so this click opens the list itself.
            sizeDropdownLabel.Click     += SizeDropdownLabel_Click;
            // Pointer hint so users can tell the whole label is the click target.
            sizeDropdownLabel.MouseEnter += (s, e) => sizeDropdownLabel.Cursor = Cursors.Hand;
            sizeDropdownLabel.MouseLeave += (s, e) => sizeDropdownLabel.Cursor = Cursors.Default;

            // UseVisualStyleBackColor must be false or the custom BackColor would not be used.
            setPrintConditionsCustomButton.UseVisualStyleBackColor = false;
            setPrintConditionsCustomButton.Cursor = Cursors.Hand;

            // Must follow every control creation above, since it moves those controls into the
            // container.
            SetupTableLayout();
        }

        // ------------------------------------------------------------------
        // Painting
        // ------------------------------------------------------------------


        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }

        // ------------------------------------------------------------------
        // Public surface
        // ------------------------------------------------------------------
        public void UpdateBottomBarPanelSize(int clientWidth)
        {
            // Passes a fixed size of 16 to the UpdateSize of the two radios and the checkbox.
            printOneTimeRadio.UpdateSize(16);   // 1회
            printContinuousRadio.UpdateSize(16); // 지속
            printAlertCheckBox.UpdateSize(16);
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------
        private void SetupTableLayout()
        {
            // A control can have only one parent, so AddRange below takes these children out of
            // this UserControl's Controls and puts them in the container; sizeSelectionOptionLabel
            // and setPrintConditionsCustomButton are not listed and stay direct children.
            containerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            containerPanel.SuspendLayout();
            // List order sets z-order, with earlier entries on top, so sizeDropdownLabel is listed
            // before sizeDropdown to be painted over the dropdown face; the separators are added
            // to any parent only here.
            containerPanel.Controls.AddRange(new Control[]
            {
                sizeDropdownLabel,
                sizeDropdown,
                verticalLine1,
                languageLabel,
                languageDropdown,
                printOneTimeRadio,
                printContinuousRadio,
                verticalLine2,
                printAlertTooltip,
                printAlertCheckBox,
            });
            containerPanel.ResumeLayout(false);
            containerPanel.PerformLayout();
            // The container is added last and so sits at the bottom of the z-order, beneath the
            // label and button that remain direct children.
            Controls.Add(containerPanel);

            // Positions are computed at runtime in the Resize handler.
            Resize += BottomBarPanel_Resize;
        }

        /// <summary>
        /// Bottom padding that compensates for the font's descent, derived
        /// from the font family's em height and cell descent so long strings
        /// don't get their descenders clipped.
        /// </summary>
        private static int DescentCompensation(Control control)
        {
            // Any exception from the font metrics or from CreateGraphics yields 0, so layout
            // continues without extra padding instead of failing.
            try
            {
                var font = control.Font;
                var fontFamily = font.FontFamily;
                var fontStyle = font.Style;

                // Worked example with illustrative metrics: an em height of 2048 and a cell
                // descent of 512 give a ratio of 0.25, and a font height of 17.0px then gives
                // 4.25, rounded to 4px of padding.
                float emHeight = fontFamily.GetEmHeight(fontStyle);
                // Guards the division on the next line; a zero em height would produce an infinite
                // or NaN ratio.
                if (emHeight <= 0f) return 0;

                float descentRatio = fontFamily.GetCellDescent(fontStyle) / emHeight;

                // The Graphics object supplies DpiY so the pixel height follows the display DPI,
                // and it is disposed right after use.
                using (var g = control.CreateGraphics())
                {
                    float fontHeight = font.GetHeight(g.DpiY);
                    float compensation = fontHeight * descentRatio;
                    return (int)Math.Round(compensation);
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Each X is taken from the previous control's Right plus a scaled gap, so changing one
        /// control's width shifts every control after it; each Y is (Height - h) / 2, so a panel 69
        /// high and a dropdown 36 high give (69 - 36) / 2 = 16 with integer division.
        /// </summary>
        private void BottomBarPanel_Resize(object sender, EventArgs e)
        {
            // The dropdown height is the reference for sizing.
            int panelHeight = sizeDropdown.Height;

            // CustomButton stretches to panel height (no top/bottom margin)
            setPrintConditionsCustomButton.Height = panelHeight;

            // Vertical separators cover the full reference height.
            verticalLine1.Width  = 1;
            verticalLine2.Width  = 1;
            // The button and separator heights are set before the centerY values are computed,
            // because centerY3 and centerY4 read them; computing those first would center them
            // with stale heights.
            verticalLine1.Height = panelHeight;
            verticalLine2.Height = panelHeight;

            // All elements vertically centered in the panel.
            int centerY1 = (this.Height - sizeSelectionOptionLabel.Height) / 2; // 사이즈 선택 옵션 label
            int centerY2 = (this.Height - sizeDropdown.Height) / 2;             // sizeDropdown
            int centerY3 = (this.Height - setPrintConditionsCustomButton.Height) / 2; // setPrintConditionsButton
            int centerY4 = (this.Height - verticalLine1.Height) / 2;            // vertical line 1
            int centerY5 = (this.Height - languageLabel.Height) / 2;            // 언어 label
            int centerY6 = (this.Height - languageDropdown.Height) / 2;        // 언어 dropdown
            // Both radios are raised by one scaled pixel compared with true centering.
            int centerY7 = ((this.Height - printOneTimeRadio.Height) / 2) - DpiHelper.Scale(1);    // 1회 radio: shifted up 1px unscaled
            int centerY8 = ((this.Height - printContinuousRadio.Height) / 2) - DpiHelper.Scale(1); // 지속 radio: shifted up 1px unscaled
            int centerY9 = (this.Height - verticalLine2.Height) / 2;            // vertical line 2
            int centerY10 = (this.Height - printAlertCheckBox.Height) / 2;      // alert checkbox
            // The tooltip icon is raised by two scaled pixels compared with true centering.
            int centerY11 = ((this.Height - printAlertTooltip.Height) / 2) - DpiHelper.Scale(2); // alert tooltip: shifted up 2px unscaled

            // === RUNTIME POSITION WRITES ===
            sizeSelectionOptionLabel.Location = new Point(0, centerY1);
            // The dropdown sits four scaled pixels to the right of the size-option caption.
            sizeDropdown.Location = new Point(sizeSelectionOptionLabel.Right + DpiHelper.Scale(4), centerY2);

            // sizeDropdownLabel overlays the dropdown face, inset from its
            // edges and kept clear of the chevron.
            int innerLeft        = DpiHelper.Scale(3);
            // If Scale(3) returns 3 and the dropdown is 260 by 36, the label becomes 36 - 6 = 30
            // high and 260 - 3 - 21 = 236 wide, and starts 3px in from the top-left; Math.Max
            // keeps both dimensions at least 1 on very small dropdowns.
            int innerTop         = DpiHelper.Scale(3);
            int chevronWidthFit  = DpiHelper.Scale(21);
            sizeDropdownLabel.Height = Math.Max(1, sizeDropdown.Height - (innerTop * 2));
            sizeDropdownLabel.Width  = Math.Max(1, sizeDropdown.Width - innerTop - chevronWidthFit);
            // The overlay is recomputed after sizeDropdown.Location is set, so it follows the
            // dropdown on every resize.
            sizeDropdownLabel.Location = new Point(sizeDropdown.Left + innerLeft, sizeDropdown.Top + innerTop);
            // Bottom padding keeps descenders of long strings from being clipped.
            sizeDropdownLabel.Padding = new Padding(0, 0, 0, DescentCompensation(sizeDropdownLabel));

            // The button's Height already equals the dropdown height, so centerY3 equals centerY2
            // and the two tops line up.
            setPrintConditionsCustomButton.Location = new Point(sizeDropdown.Right + DpiHelper.Scale(12), centerY3);

            verticalLine1.Location = new Point(setPrintConditionsCustomButton.Right + DpiHelper.Scale(22), centerY4);
            languageLabel.Location = new Point(verticalLine1.Right + DpiHelper.Scale(22), centerY5);
            languageDropdown.Location = new Point(languageLabel.Right + DpiHelper.Scale(8), centerY6);

            printOneTimeRadio.Location = new Point(languageDropdown.Right + DpiHelper.Scale(12), centerY7);
            printContinuousRadio.Location = new Point(printOneTimeRadio.Right + DpiHelper.Scale(6), centerY8);

            verticalLine2.Location = new Point(printContinuousRadio.Right + DpiHelper.Scale(16), centerY9);
            printAlertCheckBox.Location = new Point(verticalLine2.Right + DpiHelper.Scale(20), centerY10);
            // Subtracting from the checkbox's Right makes the tooltip icon overlap the checkbox's
            // right edge by eight scaled pixels.
            printAlertTooltip.Location = new Point(printAlertCheckBox.Right - DpiHelper.Scale(8), centerY11);
        }

        // ------------------------------------------------------------------
        // Event methods
        // ------------------------------------------------------------------
        private void printAlertTooltip_MouseHover(object sender, EventArgs e)
        {
            // A form that has been disposed cannot be shown again, so a fresh one is created when
            // the field is null or disposed.
            if (customTooltip == null || (customTooltip?.IsDisposed ?? false) == true)
                customTooltip = new CustomTooltipForm();

            customTooltip.ShowTooltip((Control)sender, "출력 시마다 작업표시줄에 알림 메시지가 표시됩니다."); // Show taskbar notification on every print
        }

        private void printAlertTooltip_MouseLeave(object sender, EventArgs e)
        {
            // The null-conditional call covers a leave event that arrives before any hover has
            // created the tooltip form.
            customTooltip?.HideTooltip();
        }

        /// <summary>
        /// Turning translation off only clears the displayed radios and leaves the stored flags
        /// alone; turning it on reads the stored flags.
        /// </summary>
        private void UpdatePrintRadiosState(bool isTranslationEnabled)
        {
            EnsureUserSettingProviderInitialized();

            printOneTimeRadio.Disabled = !isTranslationEnabled;
            printContinuousRadio.Disabled = !isTranslationEnabled;

            if (!isTranslationEnabled)
            {
                printOneTimeRadio.Checked = false;
                printContinuousRadio.Checked = false;
                return;
            }

            // If both stored flags are false, one-time is chosen and persisted, so in a non-ko
            // language at least one radio ends up checked.
            var one   = _userSettingProvider.GetOneTimePrint();
            var cont  = _userSettingProvider.GetContinuousPrint();

            // Always have one radio checked in foreign-language mode. If
            // neither is set in the stored settings, fall back to 1회 and
            // persist it.
            if (!one && !cont)
            {
                one  = true;
                cont = false;
                _userSettingProvider.SetOneTimePrint(true);
                _userSettingProvider.SetContinuousPrint(false);
            }

            printOneTimeRadio.Checked    = one;
            printContinuousRadio.Checked = cont;
        }

        /// <summary>
        /// Until this is called the field is null, and language changes update settings only, with
        /// no web view switch.
        /// </summary>
        public void SetMainWebView(BeltaDex.UserControls.MainWebViewUserControl mainWebViewUserControl)
        {
            _mainWebViewUserControl = mainWebViewUserControl;
        }

        /// <summary>
        /// When called off the UI thread, this re-runs itself through Invoke, which blocks the
        /// caller until the UI thread finishes.
        /// </summary>
        public void RevertToKoreanAfterOneTimePrint()
        {
            if (InvokeRequired)
            {
                // Invoke needs a window handle, so without one, or during disposal, the call is
                // dropped silently.
                if (!IsHandleCreated || IsDisposed || Disposing)
                    return;

                Invoke(new Action(RevertToKoreanAfterOneTimePrint));
                return;
            }

            EnsureUserSettingProviderInitialized();

            // The ko language code and the cleared one-time flag are written first, because
            // UpdateFromUserSettings at the end reads them back to refresh the dropdown and
            // radios; ContinuousPrint is not changed here.
            _userSettingProvider.SetPrintLanguageCode(TEXT_LANGUAGE.ko.ToString());
            _userSettingProvider.SetOneTimePrint(false);
            try
            {
                // A failure here is only logged, so the web view switch and the UI refresh below
                // still run.
                PrintOptions printOpts = _userSettingProvider.GetPrintOptionType(true);
                if (printOpts != null && printOpts.TextLanguage != TEXT_LANGUAGE.ko)
                {
                    printOpts.TextLanguage = TEXT_LANGUAGE.ko;
                    _userSettingProvider.SetPrintOptionType(printOpts);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("[Language] Failed to reset PrintOptions.TextLanguage to ko: " + ex.Message);
            }

            if (_mainWebViewUserControl != null)
            {
                try { _mainWebViewUserControl.SwitchLanguage(TEXT_LANGUAGE.ko); }
                catch (Exception ex) { logger.Error("Error switching language back to Korean: " + ex.Message); }
            }

            UpdateFromUserSettings();
            logger.Info("[Language] one-time foreign print finished → reverted to ko");
        }

        /// <summary>
        /// Marshals to the UI thread in the same way as RevertToKoreanAfterOneTimePrint and drops
        /// the call when there is no handle.
        /// </summary>
        public void UpdateFromUserSettings()
        {
            if (InvokeRequired)
            {
                if (!IsHandleCreated || IsDisposed || Disposing)
                    return;
                Invoke(new Action(UpdateFromUserSettings));
                return;
            }

            EnsureUserSettingProviderInitialized();

            var provider = _userSettingProvider;
            // The flags are read before ResolveAndPersistSavedLanguage, which may rewrite the
            // stored language but not these flags.
            bool oneTimePrint = provider.GetOneTimePrint();
            bool continuousPrint = provider.GetContinuousPrint();

            _selectedLanguageCode = ResolveAndPersistSavedLanguage(provider);
            languageDropdown.SelectLanguage(_selectedLanguageCode);

            // Unlike UpdatePrintRadiosState, this shows the stored flags as they are, with no
            // one-time fallback, so in a non-ko language both radios can appear unchecked.
            if (_selectedLanguageCode != TEXT_LANGUAGE.ko.ToString())
            {
                printOneTimeRadio.Disabled = false;
                printContinuousRadio.Disabled = false;
                printOneTimeRadio.Checked = oneTimePrint;
                printContinuousRadio.Checked = continuousPrint;
            }
            else
            {
                printOneTimeRadio.Disabled = true;
                printContinuousRadio.Disabled = true;
                printOneTimeRadio.Checked = false;
                printContinuousRadio.Checked = false;
            }
        }

        // ------------------------------------------------------------------
        // Save* methods
        // ------------------------------------------------------------------
        private void SavePrintAlertSetting(IUserSettingProvider uspParams = null)
        {
            // The optional parameter lets a caller pass a provider explicitly; otherwise the
            // cached one is used, and it is resolved if still null.
            var provider = uspParams ?? _userSettingProvider;
            if (provider == null)
            {
                EnsureUserSettingProviderInitialized();
                provider = _userSettingProvider;
            }
            provider.SetShowPrintAlert(printAlertCheckBox.Checked);
        }

        private void SavePrintRadioSettings(IUserSettingProvider uspParams = null)
        {
            var provider = uspParams ?? _userSettingProvider;
            if (provider == null)
            {
                EnsureUserSettingProviderInitialized();
                provider = _userSettingProvider;
            }
            bool one, cont;

            // Foreign language: if neither radio is set, save 1회.
            // Korean: both are cleared.
            if (_selectedLanguageCode != TEXT_LANGUAGE.ko.ToString())
            {
                one  = printOneTimeRadio.Checked;
                cont = printContinuousRadio.Checked;
                if (!one && !cont) one = true;
            }
            else
            {
                one  = false;
                cont = false;
            }

            provider.SetOneTimePrint(one);
            provider.SetContinuousPrint(cont);
        }

        private void SaveSizeDropdownSetting(IUserSettingProvider uspParams = null)
        {
            var provider = uspParams ?? _userSettingProvider;
            if (provider == null)
            {
                EnsureUserSettingProviderInitialized();
                provider = _userSettingProvider;
            }
            // Nothing is saved while no item is selected, for example at SelectedIndex -1.
            if (sizeDropdown.SelectedItem != null)
                provider.SetSizeOption(sizeDropdown.SelectedItem.ToString());
        }

        private void SaveMedicineTypeAndQuantitySetting(IUserSettingProvider uspParams = null)
        {
            var provider = uspParams ?? _userSettingProvider;
            if (provider == null)
            {
                EnsureUserSettingProviderInitialized();
                provider = _userSettingProvider;
            }
        }

        // ------------------------------------------------------------------
        // Settings-load + runtime helpers
        // ------------------------------------------------------------------
        public void InitializeRuntimeSettings()
        {
            // ReloadLanguages must come first: ResolveSelectableLanguageCode checks the dropdown's
            // current items, and with only the default list a saved non-ko code would be judged
            // missing and overwritten with ko. This method does not marshal itself, so call it on
            // the UI thread, where ReloadLanguages runs synchronously.
            EnsureUserSettingProviderInitialized();
            var provider = _userSettingProvider;

            ReloadLanguages();
            _selectedLanguageCode = ResolveAndPersistSavedLanguage(provider);
            languageDropdown.SelectLanguage(_selectedLanguageCode);

            UpdatePrintRadiosState(_selectedLanguageCode != TEXT_LANGUAGE.ko.ToString());
            printAlertCheckBox.Checked = provider.GetShowPrintAlert();

            var sizeOption = provider.GetSizeOption();
            // IndexOf returns -1 for a stored string that matches no item, and that leads to the
            // fallback below.
            int sizeIndex = !string.IsNullOrEmpty(sizeOption) ? sizeDropdown.Items.IndexOf(sizeOption) : -1;
            // Fallback to 전산약봉투 사이즈만 출력.
            sizeDropdown.SelectedIndex = sizeIndex >= 0 ? sizeIndex : sizeDropdown.Items.IndexOf("전산약봉투 사이즈만 출력"); // Computer Envelope only

            // Runs last so the children appear only after every value has been loaded.
            ShowAllElementsSimultaneously();
        }

        /// <summary>
        /// Every path that needs settings calls this first, because nothing sets the provider
        /// before the first use.
        /// </summary>
        private void EnsureUserSettingProviderInitialized()
        {
            if (_userSettingProvider == null)
                _userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
        }

        private void QuantityTextBox_TextChanged(object sender, EventArgs e) => SaveMedicineTypeAndQuantitySetting();

        // Sets the protected DoubleBuffered property via reflection.
        private void EnableDoubleBuffering(Panel panel)
        {
            // DoubleBuffered is protected on Control, so it is reached through reflection; if the
            // property lookup fails, the call does nothing.
            if (panel == null) return;

            var doubleBufferedProperty = typeof(Panel).GetProperty(
                "DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            doubleBufferedProperty?.SetValue(panel, true, null);
        }

        private void ShowAllElementsSimultaneously()
        {
            if (containerPanel == null) return;

            EnableDoubleBuffering(containerPanel);
            // All children are switched to visible inside one Suspend/Resume pair, and Refresh
            // then paints them at once instead of one by one.
            containerPanel.SuspendLayout();

            foreach (Control ctrl in containerPanel.Controls)
                ctrl.Visible = true;

            containerPanel.ResumeLayout(true);
            containerPanel.Refresh();
        }

        /// <summary>
        /// Reload the language dropdown from the local database, preserving
        /// the currently-selected language when it is still available. Falls
        /// back to the default (Korean-only) list when the database cannot
        /// be read, and to Korean when the previous selection is gone.
        /// </summary>
        public void ReloadLanguages()
        {
            // Unlike the other marshalled methods, this uses BeginInvoke, so an off-thread caller
            // returns before the list has been reloaded.
            if (InvokeRequired)
            {
                if (!IsHandleCreated || IsDisposed || Disposing) return;
                BeginInvoke(new Action(ReloadLanguages));
                return;
            }

            // The dropdown's live selection is preferred, and the field is used only when the
            // dropdown reports none.
            string previousCode = languageDropdown.SelectedLanguageCode ?? _selectedLanguageCode;

            System.Collections.Generic.List<LanguageOptionItem> options;
            try
            {
                var dbContext = ServiceResolver.Resolve<AgentModel.Model.DrugInfo.DBContext.DrugInfoDBContext>();
                options = LanguageOptionProvider.GetOptions(dbContext);
            }
            catch (Exception ex)
            {
                // Any failure, whether resolving the DB context or reading options, falls back to
                // the default list from Build(null).
                logger.Warn("[Language] Could not load languages from local DB, showing Korean only: " + ex.Message);
                options = LanguageOptionProvider.Build(null);
            }

            languageDropdown.SetLanguages(
                options.Select(o => new LanguageDropDown.LanguageOption
                {
                    Code = o.Code,
                    DisplayName = o.DisplayName
                }));
            // The previous code is kept if it is still in the new list; otherwise the resolver
            // returns ko.
            languageDropdown.SelectLanguage(ResolveSelectableLanguageCode(previousCode));

            // If nothing ended up selected while items exist, selecting ko is tried once more.
            if (languageDropdown.SelectedIndex < 0 && languageDropdown.Items.Count > 0)
            {
                languageDropdown.SelectLanguage(TEXT_LANGUAGE.ko.ToString());
            }

            logger.Info($"[Language] Loaded {options.Count} language(s) from local DB: {string.Join(",", options.Select(o => o.Code))}");
        }

        /// <summary>
        /// Example: stored "fr" missing from the list resolves to "ko", which is then saved along
        /// with TextLanguage ko; a stored null also resolves to "ko" and is saved the same way. The
        /// comparison ignores case, so a stored "EN" that resolves to "en" is not rewritten.
        /// </summary>
        private string ResolveAndPersistSavedLanguage(IUserSettingProvider usp)
        {
            string stored = usp.GetPrintLanguageCode();
            string result = ResolveSelectableLanguageCode(stored);

            if (!string.Equals(stored, result, StringComparison.OrdinalIgnoreCase))
            {
                logger.Info($"[Language] saved '{stored}' is not available in local DB → falling back to '{result}'");
                // Any exception in the writes below, including one caused by a null PrintOptions,
                // is logged and the resolved code is still returned.
                try
                {
                    usp.SetPrintLanguageCode(result);
                    PrintOptions printOpts = usp.GetPrintOptionType(true);
                    printOpts.TextLanguage = TEXT_LANGUAGE.ko;
                    usp.SetPrintOptionType(printOpts);
                }
                catch (Exception ex)
                {
                    logger.Warn("[Language] Failed to persist fallback language: " + ex.Message);
                }
            }

            return result;
        }

        private string ResolveSelectableLanguageCode(string code)
        {
            string koreanCode = TEXT_LANGUAGE.ko.ToString();
            if (string.IsNullOrWhiteSpace(code)) return koreanCode;

            // Example: " EN " becomes "en". The comparison that follows is ordinal and
            // case-sensitive, so it matches only option codes stored in lowercase.
            code = code.Trim().ToLowerInvariant();
            bool exists = languageDropdown.Items.OfType<LanguageDropDown.LanguageOption>()
                .Any(o => o.Code == code);
            if (!exists) return koreanCode;

            return code;
        }

        private void LanguageDropdown_OnLanguageChanged(string code)
        {
            EnsureUserSettingProviderInitialized();
            var provider = _userSettingProvider;

            // Null or blank input is treated as ko, and any other code is trimmed and lowercased
            // so it matches the form ResolveSelectableLanguageCode produces.
            string normalized = string.IsNullOrWhiteSpace(code)
                ? TEXT_LANGUAGE.ko.ToString()
                : code.Trim().ToLowerInvariant();
            _selectedLanguageCode = normalized;

            bool isTranslationEnabled = normalized != TEXT_LANGUAGE.ko.ToString();

            // A listed code with no TEXT_LANGUAGE member is still saved as the print language and
            // still enables the radios, while the web view and TextLanguage receive ko.
            TEXT_LANGUAGE selected = Enum.TryParse<TEXT_LANGUAGE>(normalized, ignoreCase: true, out var parsed)
                ? parsed
                : TEXT_LANGUAGE.ko;

            provider.SetPrintLanguageCode(normalized);

            if (_mainWebViewUserControl != null)
            {
                try { _mainWebViewUserControl.SwitchLanguage(selected); }
                catch (Exception ex) { logger.Error("Error switching language: " + ex.Message); }
            }

            // TextLanguage is written back only when it differs, which avoids a redundant save.
            PrintOptions printOpts = provider.GetPrintOptionType(true);
            if (printOpts.TextLanguage != selected)
            {
                printOpts.TextLanguage = selected;
                provider.SetPrintOptionType(printOpts);
            }

            logger.Info($"[Language] '{normalized}' selected → TextLanguage={selected}");

            // Runs after the language has been persisted, so any one-time fallback it writes
            // applies to the new language.
            UpdatePrintRadiosState(isTranslationEnabled);
        }

        private void PrintAlertCheckBox_OnCheckedChanged(bool isChecked) => SavePrintAlertSetting();

        /// <summary>
        /// Click can still fire while the radio is disabled, so the Disabled check is what keeps it
        /// from changing anything.
        /// </summary>
        private void PrintOneTimeRadio_Click(object sender, EventArgs e)
        {
            if (printOneTimeRadio.Disabled) return;
            printOneTimeRadio.Checked = true;
            printContinuousRadio.Checked = false;
            SavePrintRadioSettings();
        }

        private void PrintContinuousRadio_Click(object sender, EventArgs e)
        {
            if (printContinuousRadio.Disabled) return;
            printOneTimeRadio.Checked = false;
            printContinuousRadio.Checked = true;
            SavePrintRadioSettings();
        }

        /// <summary>
        /// The setting is saved before the label is updated; the only control wired to this handler
        /// is sizeDropdown, which makes the cast safe. The overlay shows the text with a leading
        /// space and is invalidated so it repaints.
        /// </summary>
        private void SizeDropdown_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveSizeDropdownSetting();
            var cbo = (CustomDropDown)sender;
            sizeDropdownLabel.Text = " " + cbo.Text;
            sizeDropdownLabel.Invalidate();
        }

        private void SizeDropdownLabel_Click(object sender, EventArgs e)
        {
            // Focus comes first so the list opens with keyboard focus on the dropdown.
            sizeDropdown.Focus();
            sizeDropdown.DroppedDown = true;
            // Keep the hand cursor after the dropdown opens.
            sizeDropdown.Cursor = Cursors.Hand;
            sizeDropdownLabel.Cursor = Cursors.Hand;
        }

        private void MedicineTypeDropdown_SelectedIndexChanged(object sender, EventArgs e) => SaveMedicineTypeAndQuantitySetting();

        /// <summary>
        /// The dialog is disposed as soon as the modal ShowDialog returns; the four limits are
        /// normalized before InitializeQuantityLimitControls reads them.
        /// </summary>
        private void SetPrintConditionsCustomButton_Click(object sender, EventArgs e)
        {
            using (var dlg = new DialogSetPrintConditions())
            {
                if (_userSettingProvider == null)
                    EnsureUserSettingProviderInitialized();

                // A limit of -1 means "not set"; replace it with the default
                // before the dialog reads the limits.
                EnsureQuantityLimit(_userSettingProvider.GetTotalCountOfMedicineQuantityLimit,
                                     _userSettingProvider.GetTotalCountOfMedicineDefaultQuantity,
                                     _userSettingProvider.SetTotalCountOfMedicineQuantityLimit);
                EnsureQuantityLimit(_userSettingProvider.GetTotalDosingDateQuantityLimit,
                                     _userSettingProvider.GetTotalDosingDateDefaultQuantity,
                                     _userSettingProvider.SetTotalDosingDateQuantityLimit);
                EnsureQuantityLimit(_userSettingProvider.GetNumberOfMedicineKindsQuantityLimit,
                                     _userSettingProvider.GetNumberOfMedicineKindsDefaultQuantity,
                                     _userSettingProvider.SetNumberOfMedicineKindsQuantityLimit);
                EnsureQuantityLimit(_userSettingProvider.GetTotalCountOfPowderAndSyrupsQuantityLimit,
                                     _userSettingProvider.GetTotalCountOfPowderAndSyrupsDefaultQuantity,
                                     _userSettingProvider.SetTotalCountOfPowderAndSyrupsQuantityLimit);

                dlg.InitializeQuantityLimitControls();
                // FindForm supplies the owning form so the dialog is modal to it.
                dlg.ShowDialog(FindForm());
            }
        }

        /// <summary>
        /// Only -1 counts as unset. Example: a stored -1 with a default of 30 writes 30 and returns
        /// 30; any other value, including 0 or another negative, is returned unchanged.
        /// </summary>
        private int EnsureQuantityLimit(Func<int> getValue, Func<int> getDefault, Action<int> setValue)
        {
            int value = getValue();
            if (value == -1)
            {
                value = getDefault();
                setValue(value);
            }
            return value;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null-conditional handles a components container that was never created.
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: most children start with Visible false until
        /// ShowAllElementsSimultaneously, and the Locations here are overwritten by the Resize
        /// handler. AutoScaleMode is None, so sizes change only through the explicit DpiHelper
        /// calls.
        /// </summary>
        private void InitializeComponent()
        {
            sizeDropdownLabel = new System.Windows.Forms.Label();
            sizeSelectionOptionLabel = new System.Windows.Forms.Label();
            setPrintConditionsCustomButton = new CustomButton();
            sizeDropdown = new CustomDropDown();
            printAlertTooltip = new CustomIconTooltip();
            printAlertCheckBox = new CustomCheckBox();
            languageDropdown = new LanguageDropDown();
            languageLabel = new System.Windows.Forms.Label();
            printContinuousRadio = new CustomRadio();
            printOneTimeRadio = new CustomRadio();
            this.SuspendLayout();
            // 
            // sizeDropdownLabel
            // 
            this.sizeDropdownLabel.BackColor = System.Drawing.Color.White;
            this.sizeDropdownLabel.Font = new System.Drawing.Font("Malgun Gothic", 9.75F);
            this.sizeDropdownLabel.Location = new System.Drawing.Point(3, 39);
            this.sizeDropdownLabel.Name = "sizeDropdownLabel";
            this.sizeDropdownLabel.Size = new System.Drawing.Size(239, 30);
            this.sizeDropdownLabel.TabIndex = 19;
            this.sizeDropdownLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.sizeDropdownLabel.Visible = false;
            // 
            // sizeSelectionOptionLabel
            // 
            this.sizeSelectionOptionLabel.AutoSize = true;
            this.sizeSelectionOptionLabel.Location = new System.Drawing.Point(336, 30);
            this.sizeSelectionOptionLabel.Name = "sizeSelectionOptionLabel";
            this.sizeSelectionOptionLabel.Size = new System.Drawing.Size(90, 13);
            this.sizeSelectionOptionLabel.TabIndex = 20;
            this.sizeSelectionOptionLabel.Text = "사이즈 선택 옵션";
            // 
            // setPrintConditionsCustomButton
            // 
            this.setPrintConditionsCustomButton.BackColor = AgentModel.Common.PdColors.Ink700;
            this.setPrintConditionsCustomButton.BackgroundColor = AgentModel.Common.PdColors.Ink700;
            this.setPrintConditionsCustomButton.BorderColor = AgentModel.Common.PdColors.Ink700;
            this.setPrintConditionsCustomButton.BorderRadius = 5;
            this.setPrintConditionsCustomButton.BorderSize = 1;
            this.setPrintConditionsCustomButton.FlatAppearance.BorderSize = 0;
            this.setPrintConditionsCustomButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.setPrintConditionsCustomButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.setPrintConditionsCustomButton.ForeColor = System.Drawing.Color.White;
            this.setPrintConditionsCustomButton.HoverColor = System.Drawing.Color.Empty;
            this.setPrintConditionsCustomButton.Location = new System.Drawing.Point(474, 12);
            this.setPrintConditionsCustomButton.Name = "setPrintConditionsCustomButton";
            this.setPrintConditionsCustomButton.Size = new System.Drawing.Size(112, 37);
            this.setPrintConditionsCustomButton.TabIndex = 21;
            this.setPrintConditionsCustomButton.Text = " 조건 설정하기";
            this.setPrintConditionsCustomButton.TextColor = System.Drawing.Color.White;
            this.setPrintConditionsCustomButton.UseVisualStyleBackColor = false;
            this.setPrintConditionsCustomButton.Click += new System.EventHandler(this.SetPrintConditionsCustomButton_Click);
            // 
            // sizeDropdown
            // 
            this.sizeDropdown.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.sizeDropdown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.sizeDropdown.DropDownWidth = 218;
            this.sizeDropdown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.sizeDropdown.Font = new System.Drawing.Font("Malgun Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.sizeDropdown.FormattingEnabled = true;
            this.sizeDropdown.ItemHeight = 30;
            this.sizeDropdown.Location = new System.Drawing.Point(3, 3);
            this.sizeDropdown.Name = "sizeDropdown";
            this.sizeDropdown.SelectedLabel = null;
            this.sizeDropdown.Size = new System.Drawing.Size(260, 36);
            this.sizeDropdown.TabIndex = 17;
            this.sizeDropdown.Visible = false;
            // 
            // printAlertTooltip
            // 
            this.printAlertTooltip.BackColor = System.Drawing.Color.Transparent;
            this.printAlertTooltip.Font = new System.Drawing.Font("Malgun Gothic", 10F);
            this.printAlertTooltip.Location = new System.Drawing.Point(1265, 30);
            this.printAlertTooltip.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.printAlertTooltip.Name = "printAlertTooltip";
            this.printAlertTooltip.Size = new System.Drawing.Size(24, 24);
            this.printAlertTooltip.TabIndex = 16;
            this.printAlertTooltip.Visible = false;
            this.printAlertTooltip.MouseLeave += new System.EventHandler(this.printAlertTooltip_MouseLeave);
            this.printAlertTooltip.MouseHover += new System.EventHandler(this.printAlertTooltip_MouseHover);
            // 
            // printAlertCheckBox
            // 
            this.printAlertCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.printAlertCheckBox.Checked = false;
            this.printAlertCheckBox.Font = new System.Drawing.Font("Malgun Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.printAlertCheckBox.Label = "";
            this.printAlertCheckBox.Location = new System.Drawing.Point(867, 20);
            this.printAlertCheckBox.Name = "printAlertCheckBox";
            this.printAlertCheckBox.OnCheckedChanged = null;
            this.printAlertCheckBox.Size = new System.Drawing.Size(30, 27);
            this.printAlertCheckBox.TabIndex = 15;
            this.printAlertCheckBox.Visible = false;
            // 
            // languageLabel
            // 
            this.languageLabel.AutoSize = true;
            this.languageLabel.BackColor = System.Drawing.Color.Transparent;
            this.languageLabel.Font = new System.Drawing.Font("Malgun Gothic", 9.75F);
            this.languageLabel.Location = new System.Drawing.Point(640, 24);
            this.languageLabel.Name = "languageLabel";
            this.languageLabel.Size = new System.Drawing.Size(33, 17);
            this.languageLabel.TabIndex = 9;
            this.languageLabel.Text = "언어";
            this.languageLabel.Visible = false;
            // 
            // languageDropdown
            // 
            this.languageDropdown.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.languageDropdown.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.languageDropdown.DropDownWidth = 150;
            this.languageDropdown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.languageDropdown.Font = new System.Drawing.Font("Malgun Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.languageDropdown.FormattingEnabled = true;
            this.languageDropdown.ItemHeight = 30;
            this.languageDropdown.Location = new System.Drawing.Point(683, 20);
            this.languageDropdown.Name = "languageDropdown";
            this.languageDropdown.SelectedLabel = null;
            this.languageDropdown.Size = new System.Drawing.Size(150, 36);
            this.languageDropdown.TabIndex = 10;
            this.languageDropdown.Visible = false;
            // 
            // printContinuousRadio
            // 
            this.printContinuousRadio.Disabled = false;
            this.printContinuousRadio.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.printContinuousRadio.Font = new System.Drawing.Font("Malgun Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.printContinuousRadio.Location = new System.Drawing.Point(793, 24);
            this.printContinuousRadio.Name = "printContinuousRadio";
            this.printContinuousRadio.Size = new System.Drawing.Size(56, 28);
            this.printContinuousRadio.TabIndex = 5;
            this.printContinuousRadio.TabStop = true;
            this.printContinuousRadio.Text = "지속";
            this.printContinuousRadio.UseVisualStyleBackColor = true;
            this.printContinuousRadio.Visible = false;
            // 
            // printOneTimeRadio
            // 
            this.printOneTimeRadio.Disabled = false;
            this.printOneTimeRadio.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.printOneTimeRadio.Font = new System.Drawing.Font("Malgun Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.printOneTimeRadio.Location = new System.Drawing.Point(727, 25);
            this.printOneTimeRadio.Name = "printOneTimeRadio";
            this.printOneTimeRadio.Size = new System.Drawing.Size(41, 28);
            this.printOneTimeRadio.TabIndex = 1;
            this.printOneTimeRadio.TabStop = true;
            this.printOneTimeRadio.Text = "1회";
            this.printOneTimeRadio.UseVisualStyleBackColor = true;
            this.printOneTimeRadio.Visible = false;
            // 
            // BottomBarPanel
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = AgentModel.Common.PdColors.ShellBg;
            this.Controls.Add(this.setPrintConditionsCustomButton);
            this.Controls.Add(this.sizeSelectionOptionLabel);
            this.Controls.Add(this.sizeDropdownLabel);
            this.Controls.Add(this.sizeDropdown);
            this.Controls.Add(this.printAlertTooltip);
            this.Controls.Add(this.printAlertCheckBox);
            this.Controls.Add(this.languageLabel);
            this.Controls.Add(this.languageDropdown);
            this.Controls.Add(this.printContinuousRadio);
            this.Controls.Add(this.printOneTimeRadio);
            this.Name = "BottomBarPanel";
            this.Size = new System.Drawing.Size(1387, 69);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // ------------------------------------------------------------------
        // State fields
        // ------------------------------------------------------------------
        private CustomTooltipForm customTooltip;
        /// <summary>
        /// Stays null until SetMainWebView is called, and every use checks for that.
        /// </summary>
        private BeltaDex.UserControls.MainWebViewUserControl _mainWebViewUserControl;
        /// <summary>
        /// Resolved lazily by EnsureUserSettingProviderInitialized.
        /// </summary>
        private IUserSettingProvider _userSettingProvider;
        /// <summary>
        /// Always a trimmed, lowercase language code; "ko" disables the print radios and makes
        /// SavePrintRadioSettings store both flags as false.
        /// </summary>
        private string _selectedLanguageCode;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // Container that holds every visible child; it is the only control
        // added directly to `Controls` at runtime.
        private System.Windows.Forms.Panel containerPanel;

        /// <summary>
        /// Disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        // Vertical separators between the control groups.
        private readonly System.Windows.Forms.Panel verticalLine1;
        /// <summary>
        /// Created in the constructor and placed by the Resize handler.
        /// </summary>
        private readonly System.Windows.Forms.Panel verticalLine2;

        /// <summary>
        /// Both radios are mutually exclusive only through the Click handlers above, not through a
        /// shared container.
        /// </summary>
        private CustomRadio printOneTimeRadio;
        private CustomRadio printContinuousRadio;
        private LanguageDropDown languageDropdown;
        private System.Windows.Forms.Label languageLabel;
        private CustomCheckBox printAlertCheckBox;
        private CustomIconTooltip printAlertTooltip;
        private CustomDropDown sizeDropdown;
        private System.Windows.Forms.Label sizeDropdownLabel;
        private System.Windows.Forms.Label sizeSelectionOptionLabel;
        private CustomButton setPrintConditionsCustomButton;

        private void SizeDropdownLabel_MouseEnter(object s, System.EventArgs e) { sizeDropdownLabel.Cursor = Cursors.Hand; }
        private void SizeDropdownLabel_MouseLeave(object s, System.EventArgs e) { sizeDropdownLabel.Cursor = Cursors.Default; }
    }
}
