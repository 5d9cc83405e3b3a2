/*
 * Builds the main window in code, in this order: the layout, the preference stores, the update
 * machinery, and the connection-sharing panel. Every store and service is opened inside its own
 * try, so a failure is kept as a message field for the paint methods and the other parts still
 * start. The update coordinator, adapter and handoff queue are wired together here, and timers
 * drive background checks, card repaints and sharing refreshes. The internal update-close methods
 * run their work through the Dispatcher and pass approvals and job ids to updateClose, which
 * decides when the window may close for an update. Shutdown stops the timers and retires the
 * update services when the window closes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lorvidex.UpdateHelper;
using Lorvidex.UpdateOwner;
using Lorvidex.UpdatePrototype;
using Lorvidex.Updates;

namespace Lorvidex {
    // The window's start: it lays itself out in code and opens the preference stores, the updater and
    // connection sharing. A store or service that cannot be opened reports its own message and the rest goes on.
    public partial class MainWindow {
        /// <summary>
        /// Every preference store and the sharing status share this per-user folder under
        /// LocalApplicationData.
        /// </summary>
        private readonly string preferencesDirectory;

        private static TextBlock Text(string value, double size, Brush brush, bool bold) {
            return new TextBlock { Text = value, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 2, 0, 2) };
        }

        public MainWindow(string[] args) {
            Title = "Lorvidex";
            Width = 1100; Height = 720;
            // appDir is later passed to ResidentialNetworkStatus.Read.
            appDir = Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);
            preferencesDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorvidex", "Preferences");
            // Both hosts exist before Layout, because Layout adds their contents and
            // WindowCommands scrolls them into view.
            savedGroupsHost = new Grid();
            residentialHost = new Grid();
            // Layout has to run first, because the Paint methods called by the later steps write
            // into the controls it creates.
            Content = Layout();
            OpenPreferences();
            StartUpdates();
            StartResidentialNetwork();
            // Closed, not Closing, triggers Shutdown, so the timers and update services stop only
            // after the window has actually closed.
            Closed += delegate { Shutdown(); };
        }

        private static StackPanel Section(string heading, params UIElement[] children) {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            panel.Children.Add(Text(heading, 16, Brushes.Black, true));
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        private UIElement Layout() {
            var header = new StackPanel();
            header.Children.Add(filename);
            header.Children.Add(pageLabel);
            header.Children.Add(progress);
            // Created here and later filled by PaintFavorites.
            favoritesNotice = Text("", 12, Muted, false);
            var favorites = new StackPanel();
            favorites.Children.Add(Text("Favorite tools", 13, Ink, true));
            favorites.Children.Add(favoriteStrip);
            favorites.Children.Add(PinControl());
            favorites.Children.Add(favoritesNotice);
            favoriteHost.Child = favorites;
            favoriteHost.Padding = new Thickness(16, 8, 16, 8);

            updateCardTitle = Text("Updates", 15, Ink, true);
            updateCardDetail = Text("", 13, Muted, false);
            updateBusyBar = new ProgressBar { Height = 4, IsIndeterminate = true, Visibility = Visibility.Collapsed };
            updatePreferenceNotice = Text("", 12, Muted, false);
            updatePrimary = new Button { Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 8, 6) };
            updatePrimary.Click += async delegate { await UpdatePrimaryAsync(); };
            updateSecondary = new Button { Content = "Cancel", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 8, 6) };
            // The button's label, set by PaintUpdateCard, picks the action: "Discard" drops the
            // candidate, and anything else cancels through the adapter.
            updateSecondary.Click += delegate {
                if ((string)updateSecondary.Content == "Discard") updateCoordinator.DiscardCandidate(updateCommands);
                else if (updateAdapter != null) updateAdapter.Cancel(updateCoordinator);
                PaintUpdateCard(); };
            updateChecks = new CheckBox { Content = "Check for updates automatically" };
            // When Click fires the box has already toggled, so IsChecked is the new choice.
            updateChecks.Click += delegate { ChangeUpdatePreference("checks", updateChecks.IsChecked == true); };
            updateDownloads = new CheckBox { Content = "Download updates automatically" };
            updateDownloads.Click += delegate { ChangeUpdatePreference("downloads", updateDownloads.IsChecked == true); };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(updatePrimary);
            actions.Children.Add(updateSecondary);
            var card = new StackPanel();
            card.Children.Add(updateCardTitle);
            card.Children.Add(updateCardDetail);
            card.Children.Add(updateBusyBar);
            card.Children.Add(actions);
            card.Children.Add(updateChecks);
            card.Children.Add(updateDownloads);
            card.Children.Add(updatePreferenceNotice);
            updateCard = new Border { Child = card, Padding = new Thickness(12), BorderBrush = Blue, BorderThickness = new Thickness(1) };
            updatePreviousTitle = Text("", 14, Ink, true);
            updatePreviousDetail = Text("", 13, Muted, false);
            var previous = new StackPanel();
            previous.Children.Add(updatePreviousTitle);
            previous.Children.Add(updatePreviousDetail);
            previous.Children.Add(Command("Dismiss", delegate { updatePreviousDismissed = true; PaintUpdateCard(); }));
            // Starts hidden. PaintUpdateCard shows it while a previous outcome exists and has not
            // been dismissed.
            updatePreviousCard = new Border { Child = previous, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 0),
                BorderBrush = Muted, BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed };
            updateProgressLabel = Text("", 13, Ink, false);
            updateProgressCancel = new Button { Content = "Cancel update", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left };
            updateProgressCancel.Click += delegate { CancelUpdate(); };
            var notice = new StackPanel();
            notice.Children.Add(updateProgressLabel);
            notice.Children.Add(updateProgressCancel);
            // Starts hidden until ShowUpdateProgress makes it visible.
            updateProgressNotice = new Border { Child = notice, Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 0),
                Background = Brushes.LightYellow, Visibility = Visibility.Collapsed };
            var updates = new StackPanel();
            updates.Children.Add(updateCard);
            updates.Children.Add(updatePreviousCard);
            updates.Children.Add(updateProgressNotice);
            updateOuterHost = new Grid();
            updateOuterHost.Children.Add(updates);

            homePlaces = new StackPanel();
            savedGroupsBody = new StackPanel();
            groupsFeedback = Text("", 12, Muted, false);
            var groups = new StackPanel();
            groups.Children.Add(savedGroupsBody);
            groups.Children.Add(groupsFeedback);
            savedGroupsHost.Children.Add(groups);
            residentialActivityText = Text("", 13, Muted, false);
            residentialStatusButton = Command("Refresh status", delegate { RefreshResidentialNetwork(); });
            var sharing = new StackPanel();
            sharing.Children.Add(residentialActivityText);
            sharing.Children.Add(residentialActions);
            residentialHost.Children.Add(sharing);

            homeContent = new StackPanel { Margin = new Thickness(16) };
            homeContent.Children.Add(Section("Updates", updateOuterHost));
            homeContent.Children.Add(Section("Reading places", homePlaces));
            homeContent.Children.Add(Section("Saved PDF groups", savedGroupsHost));
            homeContent.Children.Add(Section("Connection sharing", residentialHost));
            homeScroll = new ScrollViewer { Content = homeContent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            var root = new DockPanel();
            var top = new Border { Background = new SolidColorBrush(LorvidexBrandPalette.Ink), Padding = new Thickness(16, 10, 16, 10), Child = header };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(favoriteHost, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            status.Margin = new Thickness(16, 4, 16, 6);
            root.Children.Add(top);
            root.Children.Add(favoriteHost);
            root.Children.Add(status);
            // homeScroll is added last, so the DockPanel's last child fills whatever space the
            // docked bars leave.
            root.Children.Add(homeScroll);
            return root;
        }

        private void OpenPreferences() {
            try { preferences = new ToolPreferences(preferencesDirectory); favoriteTools = preferences.Read(); favoritesError = null; }
            catch (Exception error) { favoritesError = error.Message; }
            try { readingPlacePreferences = new ReadingPlacePreferences(preferencesDirectory); readingPlaces = readingPlacePreferences.Read(); readingPlacesError = null; }
            catch (Exception error) { readingPlacesError = error.Message; }
            // groupsLoaded becomes true only when the read succeeds.
            try { savedGroupPreferences = new SavedGroupPreferences(preferencesDirectory); savedGroups = savedGroupPreferences.Read(); groupsLoaded = true; groupsReadError = null; }
            catch (Exception error) { groupsReadError = error.Message; }
            PaintFavorites();
            PaintReadingPlaces();
            PaintSavedGroups();
        }

        private void StartUpdates() {
            try {
                updatePreferences = new UpdatePreferences(preferencesDirectory);
                updateSettings = updatePreferences.Read();
            } catch (Exception error) {
                updatePreferenceError = error.Message;
                // When the settings cannot be read, both automatic checks and downloads are
                // treated as off.
                updateSettings = new UpdateSettings(false, false);
            }
            InstallationIdentity installed = null;
            // The backend, handoff and coordinator are built in a single try. A failure before the
            // coordinator is constructed leaves it null, and the card then reads "Updates are not
            // available".
            try {
                string stages = HelperBuildConfiguration.PrivateRoot("Updates");
                updateInstallation = UpdateInstallationBinding.OpenCurrent(HelperBuildConfiguration.Version);
                installed = updateInstallation.Capture();
                var configuration = UpdateReleaseChannel.Configuration();
                updateBackend = new DesktopUpdateServices(configuration, updateInstallation, stages);
                updateHandoffOperation = ParentHandoffOperation.Configured(this, updateInstallation);
                if (updateHandoffOperation != null) {
                    updateHandoffQueue = new HandoffAdmissionQueue(updateHandoffOperation.RunAsync);
                    updateHandoffSink = updateHandoffQueue.Enqueue;
                } else updateHandoffSink = delegate { return QueueStatus.Refused; };
                var backend = updateBackend;
                updateAdapter = new UpdateHostPrototype.MainWindowUpdateServices(this, backend,
                    handoff => backend.TransferToQueue(handoff, updateHandoffSink));
                updateCoordinator = new UpdateCoordinator(updateAdapter, installed,
                    configuration.Trust(installed).PublisherSpkiSha256, configuration.Enabled, updateSettings);
                updateCommands = updateCoordinator.CreateBinding();
            } catch (Exception error) {
                updateUnavailable = error.Message;
            }
            // installed stays null if the capture above failed, and that null is what Inspect
            // receives.
            try {
                updatePreviousOutcome = UpdateAttemptHistory.Inspect(HelperBuildConfiguration.PrivateRoot("UpdateReceipts"),
                    HelperBuildConfiguration.PrivateRoot("UpdateJobs"), HelperBuildConfiguration.PrivateRoot("Updates"), installed);
            } catch (Exception) {
                updatePreviousOutcome = UpdateOutcomeNotice.Unavailable();
            }
            // This timer is started only by FollowUpdateSettings. Background checks pass null in
            // place of the window's command binding.
            updateCheckTimer.Interval = TimeSpan.FromHours(6);
            updateCheckTimer.Tick += async delegate { await RunUpdateAsync(() => updateCoordinator.CheckAsync(null, CheckTrigger.Background)); };
            // The card is repainted every 500 ms whatever the settings are.
            updateStatusTimer.Interval = TimeSpan.FromMilliseconds(500);
            updateStatusTimer.Tick += delegate { PaintUpdateCard(); };
            updateStatusTimer.Start();
            FollowUpdateSettings();
            PaintUpdateCard();
        }

        private void FollowUpdateSettings() {
            // Automatic checks run only when a coordinator exists and the setting is on.
            if (updateCoordinator != null && updateSettings.AutomaticChecks) updateCheckTimer.Start();
            else updateCheckTimer.Stop();
        }

        /// <summary>
        /// The previous error is cleared before each run. The OperationResult is ignored, and the
        /// card is repainted whether the operation succeeds or throws.
        /// </summary>
        private async Task RunUpdateAsync(Func<Task<OperationResult>> operation) {
            if (updateCoordinator == null) return;
            try { updateUnavailable = null; await operation(); }
            catch (Exception error) { updateUnavailable = error.Message; }
            PaintUpdateCard();
        }

        private void PaintUpdateCard() {
            // The flag makes a repaint that starts during another repaint return at once.
            if (updatePainting) return;
            updatePainting = true;
            try {
                updatePreferenceNotice.Text = updatePreferenceError ?? "";
                if (updateCoordinator == null) {
                    updateCardTitle.Text = "Updates are not available";
                    updateCardDetail.Text = updateUnavailable ?? "";
                    updateBusyBar.Visibility = Visibility.Collapsed;
                    updatePrimary.Visibility = updateSecondary.Visibility = Visibility.Collapsed;
                } else {
                    CoordinatorSnapshot snapshot = updateCoordinator.Snapshot;
                    updateCardTitle.Text = snapshot.Version == null ? "Updates" : "Lorvidex " + snapshot.Version;
                    updateCardDetail.Text = snapshot.Notice + (updateUnavailable == null ? "" : "\n" + updateUnavailable);
                    updateBusyBar.Visibility = snapshot.Busy ? Visibility.Visible : Visibility.Collapsed;
                    // The label order matches the step order in UpdatePrimaryAsync.
                    updatePrimary.Content = snapshot.CanInstall ? "Update now" : snapshot.CanVerify ? "Verify" :
                        snapshot.CanDownload ? "Download" : "Check now";
                    updatePrimary.Visibility = snapshot.Busy ? Visibility.Collapsed : Visibility.Visible;
                    // While busy the secondary button cancels. Otherwise it is shown only when a
                    // candidate can be discarded.
                    updateSecondary.Content = snapshot.Busy ? "Cancel" : "Discard";
                    updateSecondary.Visibility = snapshot.Busy || snapshot.CanDiscard ? Visibility.Visible : Visibility.Collapsed;
                }
                updateChecks.IsChecked = updateSettings.AutomaticChecks;
                updateDownloads.IsChecked = updateSettings.AutomaticDownloads;
                // When the settings store could not be opened, the check boxes are shown but
                // disabled.
                updateChecks.IsEnabled = updateDownloads.IsEnabled = updatePreferences != null;
                bool previous = updatePreviousOutcome != null && !updatePreviousDismissed;
                updatePreviousCard.Visibility = previous ? Visibility.Visible : Visibility.Collapsed;
                if (previous) { updatePreviousTitle.Text = updatePreviousOutcome.Title; updatePreviousDetail.Text = updatePreviousOutcome.Detail; }
            } finally { updatePainting = false; }
        }

        /// <summary>
        /// Timers stop and residentialClosed is set first, so no further timer refresh starts. The
        /// adapter is then retired and shut down, and the backend disposed, each only if it was
        /// created.
        /// </summary>
        private void Shutdown() {
            updateCheckTimer.Stop();
            updateStatusTimer.Stop();
            residentialTimer.Stop();
            residentialClosed = true;
            updateClose.EndLifetime();
            if (updateAdapter != null) { updateAdapter.Retire(updateCommands); updateAdapter.Shutdown(updateCoordinator); }
            if (updateBackend != null) updateBackend.Dispose();
        }

        private void CancelUpdate() {
            // Once a handoff has been admitted, its cancel action takes over from the preparation
            // one.
            Action cancel = updateAdmittedCancelAction ?? updateCancelAction;
            if (cancel != null) cancel();
        }

        private void ShowUpdateProgress(string text, bool cancellable) {
            updateProgressLabel.Text = text;
            updateProgressCancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
            updateProgressNotice.Visibility = Visibility.Visible;
        }

        // Close review for the coordinator's update-now step. This build opens no documents, so nothing blocks the close.
        internal Task<CloseDecision> ReviewUpdateCloseAsync(CancellationToken token) {
            // Runs on the UI thread. A fresh random reviewer id is used for each review, and Begin
            // refuses when updateClose does not accept a new review.
            return Dispatcher.InvokeAsync(delegate {
                token.ThrowIfCancellationRequested();
                string reviewer = Guid.NewGuid().ToString("N");
                if (!updateClose.Begin(reviewer)) return new CloseDecision(CloseStatus.Refused, null);
                string approval;
                // While busy no approval is issued, and the close state that Begin opened is
                // released before refusing.
                using (updateClose.EnterReview()) approval = busy ? null : updateClose.Approve(reviewer);
                if (approval == null) { updateClose.ReleaseNonAdmitted(); return new CloseDecision(CloseStatus.Refused, null); }
                // If cancellation comes after approval, the approval is invalidated.
                // FinishUpdateCloseAsync disposes this registration.
                updateCloseCancellation = token.Register(delegate { updateClose.Invalidate("Update review cancelled"); });
                return new CloseDecision(CloseStatus.Approved, approval);
            }).Task;
        }

        internal bool UpdateApprovalCurrent(string token) { return updateClose.IsCurrent(token); }

        internal QueueStatus AdmitUpdateHandoff(TrustedHandoff handoff, Func<TrustedHandoff, QueueStatus> sink) {
            return updateClose.Admit(handoff, sink);
        }

        internal Task SetUpdateCancelActionAsync(Action cancel) {
            return Dispatcher.InvokeAsync(delegate {
                updateCancelAction = cancel;
                ShowUpdateProgress("Preparing the update. Your documents stay open until it is ready.", true);
            }).Task;
        }

        /// <summary>
        /// Any result other than Queued releases the close state that was never admitted and hides
        /// the progress notice. Queued leaves a notice without a cancel button.
        /// </summary>
        internal Task FinishUpdateCloseAsync(OperationResult result) {
            return Dispatcher.InvokeAsync(delegate {
                updateCancelAction = null;
                updateCloseCancellation.Dispose();
                if (result != OperationResult.Queued) {
                    updateClose.ReleaseNonAdmitted();
                    updateProgressNotice.Visibility = Visibility.Collapsed;
                } else {
                    ShowUpdateProgress("The update is handed to the update helper.", false);
                }
                PaintUpdateCard();
            }).Task;
        }

        internal void InvalidateUpdateClose(string reason) { updateClose.Invalidate(reason); }

        internal Task<bool> WaitForUpdateHandoffAsync(string jobId, string approval) {
            return Dispatcher.InvokeAsync(() => updateClose.IsHandoffCurrent(jobId, approval)).Task;
        }

        /// <summary>
        /// The cancel action is installed only while this job and approval are still current, and
        /// false tells the caller they are not.
        /// </summary>
        internal Task<bool> SetAdmittedUpdateCancelActionAsync(string jobId, string approval, Action cancel) {
            return Dispatcher.InvokeAsync(delegate {
                if (!updateClose.IsHandoffCurrent(jobId, approval)) return false;
                updateAdmittedCancelAction = cancel;
                ShowUpdateProgress("Starting the update helper. Lorvidex closes when the update is ready to install.", true);
                return true;
            }).Task;
        }

        internal bool UpdateHandoffApprovalCurrent(string jobId, string approval) {
            return updateClose.IsHandoffCurrent(jobId, approval);
        }

        /// <summary>
        /// The window closes only when updateClose authorizes this job and approval, and closing
        /// then runs Shutdown.
        /// </summary>
        internal Task<bool> CloseForAcknowledgedUpdateAsync(string jobId, string approval) {
            return Dispatcher.InvokeAsync(delegate {
                if (!updateClose.AuthorizeHandoffClose(jobId, approval)) return false;
                Close();
                return true;
            }).Task;
        }

        internal Task UpdateHandoffNoticeAsync(string text) {
            return Dispatcher.InvokeAsync(delegate { ShowUpdateProgress(text, false); }).Task;
        }

        /// <summary>
        /// The consume callback is passed in and not called here, so updateClose decides whether
        /// the certified abort proof is used up.
        /// </summary>
        internal Task<bool> ReturnFromStoppedUpdateAsync(HandoffAttempt.AbortProof certified) {
            return Dispatcher.InvokeAsync(() => updateClose.ReturnFromReconciledHandoff(certified.JobId, certified.OriginalApproval,
                () => certified.ConsumeFor(certified.JobId, certified.OriginalApproval))).Task;
        }

        internal Task CompleteReturnedUpdateAsync(bool cleanupPending) {
            // Clears the admitted cancel action and shows a notice without a cancel button, worded
            // by whether cleanup is still pending.
            return Dispatcher.InvokeAsync(delegate {
                updateAdmittedCancelAction = null;
                ShowUpdateProgress(cleanupPending
                    ? "The update was stopped. Some update files are kept and will be cleaned up later."
                    : "The update was stopped. Your documents stayed open.", false);
                PaintUpdateCard();
            }).Task;
        }
    }
}
