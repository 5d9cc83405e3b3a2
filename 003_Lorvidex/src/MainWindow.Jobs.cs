/*
 * Builds the window's interactive rows and wires each control to a preference store or service.
 * Each Change method calls its store, keeps either the new value or the error message in a field,
 * and then calls the matching Paint method, which clears its panel and rebuilds it from those
 * fields. The update primary button runs the furthest step the coordinator offers. The
 * connection-sharing panel is rebuilt on each refresh from freshly read preferences and status,
 * and its buttons refresh again after acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lorvidex.UpdatePrototype;

namespace Lorvidex {
    // The window's jobs: each control makes its class's own call and shows the result, or its message.
    public partial class MainWindow {
        /// <summary>
        /// Cleared and refilled on every RefreshResidentialNetwork; Layout places it under the
        /// activity text.
        /// </summary>
        private readonly StackPanel residentialActions = new StackPanel { Orientation = Orientation.Horizontal };

        private static Button Command(string label, RoutedEventHandler click) {
            var button = new Button { Content = label, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 4, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += click;
            return button;
        }

        private static StackPanel Row(params UIElement[] children) {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var child in children) row.Children.Add(child);
            return row;
        }

        // The commands this window offers, by the name a favorite pins.
        private Dictionary<string, Action> WindowCommands() {
            // A new dictionary is built on each call. PaintFavorites captures one for its buttons,
            // and PinControl uses only the keys.
            return new Dictionary<string, Action> {
                { "Check for updates", async () => await RunUpdateAsync(() => updateCoordinator.CheckAsync(updateCommands, CheckTrigger.Manual)) },
                { "Reading places", () => homePlaces.BringIntoView() },
                { "Saved PDF groups", () => savedGroupsHost.BringIntoView() },
                { "Connection sharing", () => residentialHost.BringIntoView() },
            };
        }

        private UIElement PinControl() {
            var choice = new ComboBox { ItemsSource = WindowCommands().Keys.ToArray(), SelectedIndex = 0, MinWidth = 180 };
            // pinToolButton keeps the button, and Pin always asks the store to "add" whichever
            // entry is selected.
            pinToolButton = Command("Pin", delegate { ChangeFavorite((string)choice.SelectedItem, "add"); });
            return Row(choice, pinToolButton);
        }

        /// <summary>
        /// On failure favoriteTools keeps its previous list, and the error text replaces the usual
        /// notice on the next paint.
        /// </summary>
        private void ChangeFavorite(string tool, string action) {
            try { favoriteTools = preferences.Change(tool, action); favoritesError = null; }
            catch (Exception error) { favoritesError = error.Message; }
            PaintFavorites();
        }

        private void PaintFavorites() {
            favoriteStrip.Children.Clear();
            var commands = WindowCommands();
            foreach (var tool in favoriteTools) {
                string name = tool;
                Action run;
                // A pinned name that is no longer a command key makes its button do nothing.
                var open = Command(name, delegate { if (commands.TryGetValue(name, out run)) run(); });
                favoriteStrip.Children.Add(Row(open, Command("Earlier", delegate { ChangeFavorite(name, "earlier"); }),
                    Command("Later", delegate { ChangeFavorite(name, "later"); }), Command("Unpin", delegate { ChangeFavorite(name, "remove"); })));
            }
            // An error takes precedence over both the empty-list message and the blank notice.
            favoritesNotice.Text = favoritesError ?? (favoriteTools.Length == 0 ? "No favorite tools are pinned." : "");
        }

        private void ChangeReadingPlaces(string action, string path) {
            try { readingPlaces = readingPlacePreferences.Change(action, null, path); readingPlacesError = null; }
            catch (Exception error) { readingPlacesError = error.Message; }
            PaintReadingPlaces();
        }

        private void PaintReadingPlaces() {
            homePlaces.Children.Clear();
            foreach (var place in readingPlaces) {
                string path = place.Path;
                // Page is zero-based, so a stored Page 0 is shown as "page 1".
                homePlaces.Children.Add(Row(Text(path + " (page " + (place.Page + 1) + ")", 13, Ink, false),
                    Command("Remove", delegate { ChangeReadingPlaces("remove", path); })));
            }
            if (readingPlaces.Length > 0) homePlaces.Children.Add(Command("Clear all", delegate { ChangeReadingPlaces("clear", null); }));
            // The placeholder appears only when the list is empty or an error exists, and the
            // error text wins.
            if (readingPlacesError != null || readingPlaces.Length == 0)
                homePlaces.Children.Add(Text(readingPlacesError ?? "No reading places are kept.", 12, Muted, false));
        }

        /// <summary>
        /// The current Revision goes to the store with each change, or 0 when nothing has been
        /// read. On failure the store is re-read so the list matches what is saved, and if that
        /// read also fails its error is shown instead.
        /// </summary>
        private void ChangeSavedGroups(Func<int, SavedPdfGroupsSnapshot> change) {
            try { savedGroups = change(savedGroups == null ? 0 : savedGroups.Revision); groupsNotice = null; groupsReadError = null; }
            catch (Exception error) {
                groupsNotice = error.Message;
                try { savedGroups = savedGroupPreferences.Read(); groupsReadError = null; } catch (Exception reread) { groupsReadError = reread.Message; }
            }
            PaintSavedGroups();
        }

        private void PaintSavedGroups() {
            savedGroupsBody.Children.Clear();
            if (savedGroups != null)
                foreach (var group in savedGroups.Groups) {
                    string id = group.Id;
                    // Rename reads this box's text at click time, so whatever was typed into the
                    // box is what gets saved.
                    var name = new TextBox { Text = group.Name, MinWidth = 220, Margin = new Thickness(0, 4, 6, 4) };
                    savedGroupsBody.Children.Add(Row(name,
                        Command("Rename", delegate { ChangeSavedGroups(revision => savedGroupPreferences.Rename(revision, id, name.Text)); }),
                        Command("Remove", delegate { ChangeSavedGroups(revision => savedGroupPreferences.Remove(revision, id)); })));
                    string[] order = group.Members.Select(member => member.Path).ToArray();
                    for (int index = 0; index < order.Length; index++) {
                        int at = index;
                        var member = Row(Text("    " + order[at], 13, Ink, false));
                        // The first member gets no Move up button. For order [a, b, c] with at =
                        // 2, moved becomes [a, c, b], and only the copy is sent, so order stays as
                        // drawn.
                        if (at > 0) member.Children.Add(Command("Move up", delegate {
                            var moved = (string[])order.Clone();
                            moved[at] = order[at - 1]; moved[at - 1] = order[at];
                            ChangeSavedGroups(revision => savedGroupPreferences.Reorder(revision, id, moved));
                        }));
                        savedGroupsBody.Children.Add(member);
                    }
                }
            // Precedence is read error, then the last change's error, then the empty message.
            groupsFeedback.Text = groupsReadError ?? groupsNotice ??
                (savedGroups == null || savedGroups.Groups.Length == 0 ? "No PDF groups are saved." : "");
        }

        /// <summary>
        /// Only one step runs: install if allowed, otherwise verify, download, or check. This is
        /// the same order PaintUpdateCard uses to label the button.
        /// </summary>
        private async Task UpdatePrimaryAsync() {
            if (updateCoordinator == null) return;
            CoordinatorSnapshot snapshot = updateCoordinator.Snapshot;
            if (snapshot.CanInstall) await RunUpdateAsync(() => updateAdapter.UpdateNowAsync(updateCoordinator, updateCommands));
            else if (snapshot.CanVerify) await RunUpdateAsync(() => updateCoordinator.VerifyAsync(updateCommands));
            else if (snapshot.CanDownload) await RunUpdateAsync(() => updateCoordinator.DownloadAsync(updateCommands));
            else await RunUpdateAsync(() => updateCoordinator.CheckAsync(updateCommands, CheckTrigger.Manual));
        }

        /// <summary>
        /// On failure updateSettings is unchanged, and PaintUpdateCard resets the check boxes from
        /// it, so a refused change visibly reverts.
        /// </summary>
        private void ChangeUpdatePreference(string preference, bool enabled) {
            try {
                updateSettings = updatePreferences.Change(preference, enabled);
                updatePreferenceError = null;
                if (updateAdapter != null) updateAdapter.Configure(updateCoordinator, updateSettings);
                FollowUpdateSettings();
            } catch (Exception error) { updatePreferenceError = error.Message; }
            PaintUpdateCard();
        }

        /// <summary>
        /// The release is read once. Status is then re-read every 30 seconds and right away.
        /// </summary>
        private void StartResidentialNetwork() {
            residentialRelease = ResidentialNetworkRelease.Current();
            residentialTimer.Interval = TimeSpan.FromSeconds(30);
            // residentialClosed stops a tick that is already queued after Shutdown from
            // refreshing.
            residentialTimer.Tick += delegate { if (!residentialClosed) RefreshResidentialNetwork(); };
            residentialTimer.Start();
            RefreshResidentialNetwork();
        }

        private void RefreshResidentialNetwork() {
            // A new preferences object reads the store on each refresh, so changes made elsewhere
            // show up on the next tick.
            residentialSnapshot = new ResidentialNetworkPreferences(preferencesDirectory).Read();
            residentialActivity = ResidentialNetworkStatus.Read(preferencesDirectory, appDir, residentialSnapshot, DateTimeOffset.UtcNow);
            residentialActivityText.Text = "Saved choice: " + residentialSnapshot.Permission +
                (string.IsNullOrEmpty(residentialSnapshot.Notice) ? "" : ". " + residentialSnapshot.Notice) +
                "\n" + residentialActivity.Message + (residentialNotice == null ? "" : "\n" + residentialNotice);
            residentialActions.Children.Clear();
            residentialActions.Children.Add(residentialStatusButton);
            // The sharing offer itself stays hidden while residentialRelease is not available.
            var snapshot = residentialSnapshot;
            if (residentialRelease.Available && snapshot.Permission == "off") {
                residentialActivityText.Text += "\n" + residentialRelease.Notice;
                residentialActions.Children.Add(Command("Enable", delegate {
                    new ResidentialNetworkPreferences(preferencesDirectory).TryEnable(snapshot.Revision, residentialRelease.ConsentVersion,
                        DateTimeOffset.UtcNow, out residentialNotice);
                    RefreshResidentialNetwork(); }));
            }
            // Disable is offered whenever the saved choice is anything but "off". Otherwise the
            // invitation can be dismissed until it has been.
            if (residentialSnapshot.Permission != "off")
                residentialActions.Children.Add(Command("Disable", delegate {
                    new ResidentialNetworkPreferences(preferencesDirectory).TryDisable(out residentialNotice); RefreshResidentialNetwork(); }));
            else if (!residentialSnapshot.InvitationDismissed)
                residentialActions.Children.Add(Command("Dismiss invitation", delegate {
                    new ResidentialNetworkPreferences(preferencesDirectory).TryDismissInvitation(out residentialNotice); RefreshResidentialNetwork(); }));
        }
    }
}
