using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.SafeErase.WinApp.Models;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.SafeErase.WinApp.UI.Controls
{
    /// <summary>
    /// RiskInfoControl with rotating risk info items
    /// </summary>
    public partial class RiskInfoControl : System.Windows.Controls.UserControl
    {
        #region Private Fields

        /// <summary>
        /// Fires once per item; the interval is reset to the current item's duration in
        /// DisplayCurrentItem, so this field always holds the duration of the item on screen.
        /// </summary>
        private readonly DispatcherTimer _rotationTimer;
        /// <summary>
        /// Used both for the initial interval and for any item whose DurationSeconds is null.
        /// </summary>
        private const int DefaultDurationSeconds = 8;

        private List<RiskInfoItem> _items = new List<RiskInfoItem>();
        private int _currentIndex = 0;
        /// <summary>
        /// True from the start of the fade-out until the fade-out completes; it blocks both further
        /// ticks and ResumeRotation from starting a second transition.
        /// </summary>
        private bool _isTransitioning = false;

        private Storyboard _fadeOutStoryboard;
        private Storyboard _fadeInStoryboard;

        #endregion

        #region Dependency Properties

        /// <summary>
        /// When true, the control collapses when hidden (removed from layout);
        /// when false it uses Hidden visibility (space preserved).
        /// </summary>
        public static readonly DependencyProperty UseCollapseOnHideProperty =
            DependencyProperty.Register(
                nameof(UseCollapseOnHide),
                typeof(bool),
                typeof(RiskInfoControl),
                new PropertyMetadata(false, OnUseCollapseOnHideChanged));

        public bool UseCollapseOnHide
        {
            get => (bool)GetValue(UseCollapseOnHideProperty);
            set => SetValue(UseCollapseOnHideProperty, value);
        }

        private static void OnUseCollapseOnHideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RiskInfoControl control)
                control.UpdateVisibility();
        }

        #endregion

        #region Constructor

        public RiskInfoControl()
        {
            InitializeComponent();

            _rotationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(DefaultDurationSeconds)
            };
            _rotationTimer.Tick += RotationTimer_Tick;
        }

        #endregion

        #region Initialization

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Fetched here rather than in the constructor; RotationTimer_Tick and
            // FadeOut_Completed use null-conditional calls in case a tick fires before these are
            // assigned.
            _fadeOutStoryboard = (Storyboard)Resources["FadeOutStoryboard"];
            _fadeInStoryboard = (Storyboard)Resources["FadeInStoryboard"];

            // Items passed to SetItems before loading are kept; the defaults only fill an empty
            // list.
            if (_items.Count == 0)
                LoadDefaultItems();

            // Restore last displayed index from settings
            if (SharedConfig.UserSettings != null && _items.Count > 0)
            {
                // A saved index can point past the end if the list has shrunk since it was saved,
                // for example 7 with five items, so it falls back to 0.
                _currentIndex = SharedConfig.UserSettings.LastRiskInfoIndex;
                if (_currentIndex < 0 || _currentIndex >= _items.Count)
                    _currentIndex = 0;
            }

            if (_items.Count > 0)
            {
                DisplayCurrentItem();
                StartRotation();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping before saving keeps a pending tick from moving the index after it has been
            // written.
            StopRotation();
            SaveCurrentIndex();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set the items to display in rotation
        /// </summary>
        public void SetItems(List<RiskInfoItem> items)
        {
            // Rejecting an empty list keeps the modulo in FadeOut_Completed from dividing by zero.
            if (items == null || items.Count == 0)
                throw new ArgumentException("Items list cannot be null or empty", nameof(items));

            _items = items;
            // A new list always starts at its first item; the saved index is only restored in
            // UserControl_Loaded.
            _currentIndex = 0;

            if (IsLoaded)
            {
                DisplayCurrentItem();
                StartRotation();
            }
        }

        /// <summary>
        /// Load default items with all risk/threat messages
        /// </summary>
        private void LoadDefaultItems()
        {
            _items = new List<RiskInfoItem>
            {
                new RiskInfoItem("tiles/analysis.png", global::MelsaRa.SafeErase.Resources.Properties.Strings.RiskInfo_Tip1, durationSeconds: 10), // Turn off data analysis
                new RiskInfoItem("tiles/delfiles.png", global::MelsaRa.SafeErase.Resources.Properties.Strings.RiskInfo_Tip2, durationSeconds: 10), // Erase files and folders
                new RiskInfoItem("tiles/delbrowser.png", global::MelsaRa.SafeErase.Resources.Properties.Strings.RiskInfo_Tip3, durationSeconds: 10), // Erase browser traces
                new RiskInfoItem("tiles/delfreespace.png", global::MelsaRa.SafeErase.Resources.Properties.Strings.RiskInfo_Tip4, durationSeconds: 12), // Erase free space
                new RiskInfoItem("tiles/totalerase.png", global::MelsaRa.SafeErase.Resources.Properties.Strings.RiskInfo_Tip5, durationSeconds: 10), // All-in-one erase
            };
        }

        private void DisplayCurrentItem()
        {
            // Guards against an index left over from a longer, replaced list.
            if (_currentIndex < 0 || _currentIndex >= _items.Count)
                return;

            var item = _items[_currentIndex];

            // Graphic is optional: load from artwork folder at runtime
            try
            {
                var uri = new Uri("pack://application:,,,/Resources/artwork/" + item.GraphicPath, UriKind.Absolute);
                GraphicImage.Source = new BitmapImage(uri);
                GraphicImage.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                // A missing or bad graphic only removes the picture; the text still shows.
                GraphicImage.Visibility = Visibility.Collapsed;
            }

            // Text is required
            try
            {
                if (item.Text != null)
                    InfoTextBlock.Text = item.Text;
            }
            catch (Exception)
            {
                InfoTextBlock.Text = string.Empty;
            }

            // Update timer interval based on current item
            int durationSeconds = item.DurationSeconds ?? DefaultDurationSeconds;
            // Setting the interval does not restart a running timer, so the Stop and Start below
            // make the new duration count from now.
            _rotationTimer.Interval = TimeSpan.FromSeconds(durationSeconds);

            // Restart timer with new interval if currently running
            if (_rotationTimer.IsEnabled)
            {
                _rotationTimer.Stop();
                _rotationTimer.Start();
            }
        }

        private void StartRotation()
        {
            // With one item there is nothing to rotate to, so the timer stays off.
            if (_items.Count > 1)
                _rotationTimer.Start();
        }

        private void StopRotation()
        {
            _rotationTimer.Stop();
        }

        /// <summary>
        /// Pause rotation (can be resumed later). Use when hiding to avoid timer firing while Hidden.
        /// </summary>
        public void PauseRotation()
        {
            _rotationTimer.Stop();
        }

        /// <summary>
        /// Resume rotation after a pause
        /// </summary>
        public void ResumeRotation()
        {
            // During a fade, FadeOut_Completed restarts the timer itself; starting it here as well
            // would cut that cycle short.
            if (_items.Count > 1 && !_isTransitioning)
                _rotationTimer.Start();
        }

        /// <summary>
        /// Finish the current item, then fade out and hide.
        /// </summary>
        public void HideAfterCurrentItem()
        {
            // Swaps the handler, so the current item runs its full interval and the next tick
            // hides the control instead of advancing. The timer is not started here, so this only
            // takes effect while rotation is running.
            _rotationTimer.Tick -= RotationTimer_Tick;
            _rotationTimer.Tick += HideTimer_Tick;
        }

        /// <summary>
        /// Set whether the control is hidden.
        /// </summary>
        public void SetHidden(bool hidden)
        {
            if (hidden)
            {
                Visibility = UseCollapseOnHide ? Visibility.Collapsed : Visibility.Hidden;
            }
            else
            {
                Visibility = Visibility.Visible;
                // HideTimer_Tick's storyboard holds the control's own Opacity at 0; without
                // removing it and this reset it would become visible but still transparent.
                BeginAnimation(OpacityProperty, null);
                Opacity = 1.0; // Reset opacity when showing
            }
        }

        private void UpdateVisibility()
        {
            // If currently hidden, apply the new visibility behavior
            if (Visibility == Visibility.Hidden || Visibility == Visibility.Collapsed)
            {
                // Only re-applies the hidden mode, so changing UseCollapseOnHide never shows a
                // hidden control.
                Visibility = UseCollapseOnHide ? Visibility.Collapsed : Visibility.Hidden;
            }
        }

        #endregion

        #region Rotation Logic

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            _rotationTimer.Stop();
            // Unhooks itself so it runs once. RotationTimer_Tick is not re-attached, so rotation
            // does not resume after this unless that is done elsewhere.
            _rotationTimer.Tick -= HideTimer_Tick;

            // Simple fade out animation
            var fadeOut = new Storyboard();
            var animation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromSeconds(0.4)
            };
            // This fade targets the whole control, unlike the XAML storyboards, which only fade
            // ContentBorder between items.
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(nameof(Opacity)));
            fadeOut.Children.Add(animation);

            fadeOut.Completed += (s, args) => SetHidden(true);
            fadeOut.Begin();
        }

        private void RotationTimer_Tick(object sender, EventArgs e)
        {
            if (_isTransitioning || _items.Count <= 1)
                return;

            // Start fade out transition
            _isTransitioning = true;
            // The timer stays stopped until FadeOut_Completed, so the 0.3 s fade is not counted
            // against the next item's duration.
            _rotationTimer.Stop(); // Stop timer during transition
            _fadeOutStoryboard?.Begin();
        }

        private void FadeOut_Completed(object sender, EventArgs e)
        {
            // Move to next item while content is hidden
            _currentIndex = (_currentIndex + 1) % _items.Count;
            SaveCurrentIndex();
            DisplayCurrentItem();

            // Start fade in transition
            _fadeInStoryboard?.Begin();

            // Cleared as soon as the fade-in starts, not when it ends, so a pause and resume
            // during the fade-in can restart the timer.
            _isTransitioning = false;
            _rotationTimer.Start(); // Restart timer for next transition
        }

        private void SaveCurrentIndex()
        {
            // The index is only kept in memory when no settings object exists.
            if (SharedConfig.UserSettings == null) return;
            SharedConfig.UserSettings.LastRiskInfoIndex = _currentIndex;
            try
            {
                SharedConfig.UserSettings.Save(false);
            }
            catch (Exception)
            {
                // Silently fail - index persistence is not critical
            }
        }

        #endregion
    }
}
