/*
 * Shows a settings panel that does everything through a script object the page assigns to
 * DropWindowCallback. Assigning a non-null callback runs Load. Load sets the thread cultures from
 * the host's market, loads the neutral localization assembly and a satellite assembly from
 * App.resStream, and fills in the UI text. It then reads the current settings from the host and
 * reports the measured height back. After that, buttons, links and the Enter and Escape keys each
 * become one host call: Close, ClearSearchHistory, BrowseUrl or SetSettings.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;

namespace SearchOptionsFlyout
{
    public partial class Flyout : UserControl
    {
        /// <summary>
        /// Backing field. SetHeight checks this field directly before it calls the host.
        /// </summary>
        private ScriptObject _dropWindowCallback;

        /// <summary>
        /// Scriptable because the constructor registers this object as "thePage", so page script
        /// sets the callback through that name.
        /// </summary>
        [ScriptableMember]
        public ScriptObject DropWindowCallback
        {
            get
            {
                return _dropWindowCallback;
            }
            set
            {
                _dropWindowCallback = value;
                // Assigning null only stores it. Each non-null assignment, even of the same object
                // again, runs the whole Load again.
                if (value != null)
                {
                    Load();
                }
            }
        }

        /// <summary>
        /// Load the initial state of the flyout, this is called when DropWindowCallback is assigned
        /// </summary>
        [ScriptableMember]
        public void Load()
        {
            //Change Culture Info
            string market = (string)DropWindowCallback.Invoke("GetMarket");
            // If CultureInfo rejects the full market name, the first two characters are used
            // instead, so a market starting with "en" falls back to "en".
            CultureInfo cInfo = null;
            try
            {
                cInfo = new CultureInfo(market);
            }
            catch (ArgumentException)
            {
                cInfo = new CultureInfo(market.Substring(0, 2));
            }
            if (cInfo != null)
            {
                // This must run before the satellite lookup below, which builds its folder names
                // from CurrentCulture. The ResourceManager also picks strings by CurrentUICulture.
                Thread.CurrentThread.CurrentCulture = cInfo;
                Thread.CurrentThread.CurrentUICulture = cInfo;
            }

            //Get ResourceManager
            Assembly assembly = null;
            AssemblyPart assemblyPart = new AssemblyPart();
            // The downloaded stream is read as a package, and the neutral assembly is extracted by
            // its relative name. That assembly becomes the ResourceManager's main assembly.
            StreamResourceInfo resourceFile = Application.GetResourceStream(new StreamResourceInfo(App.resStream, "application/binary"), new Uri("SearchOptionsFlyoutLoc.dll", UriKind.Relative));
            assembly = assemblyPart.Load(resourceFile.Stream);
            // Tries the full culture folder first, e.g. "en-GB/...", then the language folder,
            // e.g. "en/...". If neither is found, strings come from the neutral assembly.
            StreamResourceInfo satResourceFile = Application.GetResourceStream(new StreamResourceInfo(App.resStream, "application/binary"), new Uri(Thread.CurrentThread.CurrentCulture.Name + "/SearchOptionsFlyoutLoc.resources.dll", UriKind.Relative));
            if (satResourceFile != null)
            {
                // The satellite is loaded only so that ResourceManager can find it for the current
                // UI culture. The returned assembly is not kept.
                assemblyPart.Load(satResourceFile.Stream);
            }
            else
            {
                satResourceFile = Application.GetResourceStream(new StreamResourceInfo(App.resStream, "application/binary"), new Uri(Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName + "/SearchOptionsFlyoutLoc.resources.dll", UriKind.Relative));
                if (satResourceFile != null)
                {
                    assemblyPart.Load(satResourceFile.Stream);
                }
            }
            ResourceManager resourceManager = new ResourceManager("SearchOptionsFlyoutLoc.Resources.SearchOptionsFlyoutLocalizedStrings", assembly);

            // Text is set before GetSettings and SetHeight, so the height that is measured
            // reflects the localized string lengths.
            LocalizeUI(resourceManager);
            GetSettings();
            SetHeight();

            // Focusing a control inside the panel lets Enter and Escape reach Flyout_KeyDown as
            // bubbling key events without a click first.
            chkSearchHistory.Focus();
        }

        public Flyout()
        {
            InitializeComponent();
            // Page script reaches DropWindowCallback and Load through this registered name.
            HtmlPage.RegisterScriptableObject("thePage", this);

            //Assign event handlers
            this.KeyDown += Flyout_KeyDown;
            btnSaveSettings.Click += btnSaveSettings_Click;
            btnCancel.Click += btnCancel_Click;
            btnClearSearchHistory.Click += btnClearSearchHistory_Click;
            windowButtonClose.Click += windowButtonClose_Click;
            lnkMoreSettingsSearchIncentivesButton.Click += lnkMoreSettingsRewardsButton_Click;
            lnkLearnMorePreFetchNextResult.Click += lnkLearnMorePreLoadNextResult_Click;
        }

        /// <summary>
        /// Enter saves the settings just like the Save button, and Escape closes like Cancel.
        /// </summary>
        private void Flyout_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DropWindowCallback.Invoke("Close");
            }
            else if (e.Key == Key.Enter)
            {
                // This is the same five-value array, in the same order, that btnSaveSettings_Click
                // builds. Any change to the order or count must be made in both places.
                object[] inputParams = new object[5];
                inputParams[0] = chkSearchHistory.IsChecked;
                inputParams[1] = chkSearchAndImageSuggestions.IsChecked;
                inputParams[2] = chkAnswer.IsChecked;
                inputParams[3] = chkRewardsButton.IsChecked;
                inputParams[4] = chkPreFetchNextResult.IsChecked;
                DropWindowCallback.Invoke("SetSettings", inputParams);
            }
        }

        private void LocalizeUI(ResourceManager resourceMan)
        {
            //Screen Title
            txtHeaderTitle.Text = resourceMan.GetString("txtHeaderTitle");

            //General Settings
            txtGeneralSettingsHeader.Text = resourceMan.GetString("txtGeneralSettingsHeader");
            // Resource keys match the control names, except for chkPreFetchNextResult, which reads
            // "chkPreLoadNextResult".
            chkSearchHistory.Content = resourceMan.GetString("chkSearchHistory");
            btnClearSearchHistory.Content = resourceMan.GetString("btnClearSearchHistory");
            chkSearchAndImageSuggestions.Content = resourceMan.GetString("chkSearchAndImageSuggestions");
            chkAnswer.Content = resourceMan.GetString("chkAnswer");

            //Other Toolbar Settings
            txtOtherToolbarSettingsHeader.Text = resourceMan.GetString("txtOtherToolbarSettingsHeader");
            chkRewardsButton.Content = resourceMan.GetString("chkRewardsButton");
            lnkMoreSettingsSearchIncentivesButton.Content = resourceMan.GetString("lnkMoreSettingsSearchIncentivesButton");
            chkPreFetchNextResult.Content = resourceMan.GetString("chkPreLoadNextResult");
            lnkLearnMorePreFetchNextResult.Content = resourceMan.GetString("lnkLearnMorePreFetchNextResult");

            //Close Button
            btnSaveSettings.Content = resourceMan.GetString("btnSaveSettings");
            btnCancel.Content = resourceMan.GetString("btnCancel");
            // The close button gets no visible text. Its localized string becomes only its
            // automation name, which screen readers use.
            AutomationProperties.SetName(windowButtonClose, resourceMan.GetString("windowButtonClose"));
        }

        private void lnkLearnMorePreLoadNextResult_Click(object sender, RoutedEventArgs e)
        {
            // The only argument passed to BrowseUrl is an integer index: 0 here and 3 in the
            // rewards link handler. No URL is passed from this side.
            int Index = 0;
            object[] inputParams = { Index };
            DropWindowCallback.Invoke("BrowseUrl", inputParams);
        }

        private void lnkMoreSettingsRewardsButton_Click(object sender, RoutedEventArgs e)
        {
            int Index = 3;
            object[] inputParams = { Index };
            DropWindowCallback.Invoke("BrowseUrl", inputParams);
        }

        private void windowButtonClose_Click(object sender, RoutedEventArgs e)
        {
            DropWindowCallback.Invoke("Close");
        }

        private void btnClearSearchHistory_Click(object sender, RoutedEventArgs e)
        {
            DropWindowCallback.Invoke("ClearSearchHistory");
            // The button stays disabled until the next Load, where GetSettings enables it again.
            btnClearSearchHistory.IsEnabled = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DropWindowCallback.Invoke("Close");
        }

        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            object[] inputParams = new object[5];
            inputParams[0] = chkSearchHistory.IsChecked;
            inputParams[1] = chkSearchAndImageSuggestions.IsChecked;
            inputParams[2] = chkAnswer.IsChecked;
            inputParams[3] = chkRewardsButton.IsChecked;
            inputParams[4] = chkPreFetchNextResult.IsChecked;
            DropWindowCallback.Invoke("SetSettings", inputParams);
        }

        /// <summary>
        /// Gets the state of the flyout
        /// </summary>
        private void GetSettings()
        {
            // This is re-enabled here so that after a reload, history can be cleared again.
            btnClearSearchHistory.IsEnabled = true;
            // Shows every optional row again, because an earlier load may have collapsed it; the
            // checks below collapse only what this market and the allowed features rule out.
            chkSearchAndImageSuggestions.Visibility = Visibility.Visible;
            chkAnswer.Visibility = Visibility.Visible;
            txtOtherToolbarSettingsHeader.Visibility = Visibility.Visible;
            recOtherToolbarSettings.Visibility = Visibility.Visible;
            spSearchIncentivesButton.Visibility = Visibility.Visible;
            spPreFetchNextResult.Visibility = Visibility.Visible;
            // Each host answer is unboxed straight to bool, so the host must return a boolean for
            // every query.
            chkSearchHistory.IsChecked = (bool)DropWindowCallback.Invoke("IsHistoryEnabled");
            chkSearchAndImageSuggestions.IsChecked = (bool)DropWindowCallback.Invoke("IsSuggestionEnabled");
            chkAnswer.IsChecked = (bool)DropWindowCallback.Invoke("IsAnswerEnabled");
            // When rewards are not allowed, IsRewardsOn is never queried, so the hidden checkbox
            // keeps whatever state it had before.
            if (!(bool)DropWindowCallback.Invoke("IsRewardAllowed"))
            {
                DisableRewards();
            }
            else
            {
                chkRewardsButton.IsChecked = (bool)DropWindowCallback.Invoke("IsRewardsOn");
            }
            if (!(bool)DropWindowCallback.Invoke("IsPrefetchAllowed"))
            {
                DisablePreFetch();
            }
            else
            {
                chkPreFetchNextResult.IsChecked = (bool)DropWindowCallback.Invoke("IsPrefetchOn");
            }

            //hide instant answers and suggestions checkboxes in some markets
            string market = (string)DropWindowCallback.Invoke("GetMarket");
            // Lowercasing makes the checks below ignore case, so "EN-GB" matches "en-gb".
            market = market.ToLower();
            // Suggestions stay visible in the five English markets plus zh-cn, while answers stay
            // visible only in the five English markets. For example, "zh-CN" shows suggestions but
            // hides answers, and "fr-FR" hides both.
            if (market != "en-au" && market != "en-ca" && market != "en-gb" && market != "en-in" && market != "en-us" && market != "zh-cn")
            {
                chkSearchAndImageSuggestions.Visibility = Visibility.Collapsed;
            }
            if (market != "en-au" && market != "en-ca" && market != "en-gb" && market != "en-in" && market != "en-us")
            {
                chkAnswer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Collapse the rewards button settings
        /// </summary>
        private void DisableRewards()
        {
            spSearchIncentivesButton.Visibility = Visibility.Collapsed;
            // The section header and its rectangle collapse only once both rows are collapsed. If
            // neither feature is allowed, GetSettings calls this first and then DisablePreFetch
            // sees the rewards row collapsed and hides the header.
            if (spPreFetchNextResult.Visibility == Visibility.Collapsed)
            {
                txtOtherToolbarSettingsHeader.Visibility = Visibility.Collapsed;
                recOtherToolbarSettings.Visibility = Visibility.Collapsed;
            }
            // The height is re-measured here, so a single Load can send SetHeight to the host up
            // to three times.
            SetHeight();
        }

        /// <summary>
        /// Collapse the pre-fetch settings
        /// </summary>
        private void DisablePreFetch()
        {
            spPreFetchNextResult.Visibility = Visibility.Collapsed;
            if (spSearchIncentivesButton.Visibility == Visibility.Collapsed)
            {
                txtOtherToolbarSettingsHeader.Visibility = Visibility.Collapsed;
                recOtherToolbarSettings.Visibility = Visibility.Collapsed;
            }
            SetHeight();
        }

        /// <summary>
        /// Set the size of the flyout
        /// </summary>
        private void SetHeight()
        {
            // Without a host callback there is nowhere to report the height, so nothing is
            // measured. This guard also covers calls that happen before the callback is assigned.
            if (_dropWindowCallback != null)
            {
                //Get element's measure first
                this.Measure(new Size(530d, double.PositiveInfinity));
                //Cast the height to Int32 after getting its size
                int height = (int)this.DesiredSize.Height;
                //Populate the array
                object[] inputParams = { height };
                // The width is fixed at 530 and the height is unbounded, so DesiredSize.Height is
                // the natural content height, and collapsed rows add nothing. The int cast
                // truncates, so a height of 412.7 is sent as 412.
                _dropWindowCallback.Invoke("SetHeight", inputParams);
            }
        }
    }
}
