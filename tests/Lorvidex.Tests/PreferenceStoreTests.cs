/*
 * Tests the tool, reading place and saved group preference stores against real JSON files, each
 * test in its own temporary folder that Dispose removes. Round trips read back through a fresh
 * store on the same folder, so they check what reached disk rather than in-memory state. The
 * refusal tests check which exception type each bad input raises.
 */
extern alias window;
using System;
using System.IO;
using System.Linq;
using Xunit;
using Group = window::Lorvidex.SavedPdfGroup;
using GroupStore = window::Lorvidex.SavedGroupPreferences;
using Member = window::Lorvidex.SavedPdfMember;
using Place = window::Lorvidex.ReadingPlace;
using PlaceStore = window::Lorvidex.ReadingPlacePreferences;
using ToolStore = window::Lorvidex.ToolPreferences;

namespace Lorvidex.Tests {
    public sealed class PreferenceStoreTests : IDisposable {
        const string Sha = "6a1d6f5c2d83e6b1b5cbb6fd1a3e1b8ab2a5c0a4d6e3b2c1f0e9d8c7b6a59483";
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid gives every test a separate
        /// folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lorvidex-preferences-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        string Pdf(string name) { return Path.Combine(folder, name + ".pdf"); }
        /// <summary>
        /// Only path and page vary between places, so a test can change one field, such as Zoom,
        /// and leave the rest as they are.
        /// </summary>
        Place At(string name, int page) { return new Place { Path = Pdf(name), Hash = Sha, Bytes = 2048, Page = page, Zoom = 1, X = 0.5, Y = 0.25, Updated = 1 }; }
        Group NewGroup(string name, params string[] members) {
            return new Group { Id = Guid.NewGuid().ToString("N"), Name = name, Updated = 1,
                Members = members.Select(m => new Member { Path = Pdf(m), Hash = Sha, Bytes = 100, Pages = 3 }).ToArray() };
        }

        [Fact]
        public void Favorite_tools_pin_move_and_unpin_and_persist() {
            var store = new ToolStore(folder);
            store.Change("Reading places", "add");
            store.Change("Check for updates", "add");
            // Starting from Reading places then Check for updates, earlier moves Check for updates
            // one slot ahead; Change returns the resulting order.
            Assert.Equal(new[] { "Check for updates", "Reading places" }, store.Change("Check for updates", "earlier"));
            Assert.Equal(new[] { "Reading places", "Check for updates" }, store.Change("Check for updates", "later"));
            store.Change("Reading places", "remove");
            Assert.Equal(new[] { "Check for updates" }, new ToolStore(folder).Read());
        }

        [Fact]
        public void Favorite_tools_refuse_unknown_actions_names_limits_and_malformed_files() {
            var store = new ToolStore(folder);
            Assert.Throws<ArgumentException>(() => store.Change("Reading places", "pin"));
            Assert.Throws<ArgumentException>(() => store.Change("bad\nname", "add"));
            Assert.Throws<IOException>(() => new ToolStore("relative/folder"));
            // 128 names fit, and the 129th add raises InvalidDataException, which puts the limit
            // at 128.
            for (int i = 0; i < 128; i++) store.Change("tool " + i, "add");
            Assert.Throws<InvalidDataException>(() => store.Change("one more", "add"));
            // Overwrites tools.json with version 2 and an empty favorites list; Read still rejects
            // the file.
            File.WriteAllText(Path.Combine(folder, "tools.json"), "{\"version\":2,\"favorites\":[]}");
            Assert.Throws<InvalidDataException>(() => store.Read());
        }

        [Fact]
        public void Reading_places_keep_remove_and_clear() {
            var store = new PlaceStore(folder);
            store.Change("keep", At("first", 2));
            store.Change("keep", At("second", 0));
            // Places read back newest first: second was kept last, so it comes before first.
            Assert.Equal(new[] { Pdf("second"), Pdf("first") }, new PlaceStore(folder).Read().Select(p => p.Path));
            Assert.Equal(new[] { Pdf("first") }, store.Change("remove", null, Pdf("second")).Select(p => p.Path));
            Assert.Empty(store.Change("clear"));
            Assert.Empty(store.Read());
        }

        [Fact]
        public void Reading_places_refuse_unknown_actions_invalid_places_and_duplicate_files() {
            var store = new PlaceStore(folder);
            Assert.Throws<ArgumentException>(() => store.Change("forget"));
            // Removing notes.txt, a path never kept, raises ArgumentException rather than
            // returning the list unchanged.
            Assert.Throws<ArgumentException>(() => store.Change("remove", null, Path.Combine(folder, "notes.txt")));
            var far = At("first", 0); far.Zoom = 9;
            Assert.Throws<InvalidDataException>(() => store.Change("keep", far));
            // After 25 keeps only 20 places remain, so the store holds at most 20.
            for (int i = 0; i < 25; i++) store.Change("keep", At("file" + i, 0));
            Assert.Equal(20, store.Read().Length);
            // JavaScriptSerializer escapes the path, including its backslashes, so the hand-built
            // row stays valid JSON.
            string row = "{\"path\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Pdf("a")) +
                ",\"sha256\":\"" + Sha + "\",\"bytes\":1,\"page\":0,\"zoom\":1,\"x\":0,\"y\":0,\"fit_width\":false,\"continuous\":false,\"updated\":1}";
            // Writing the same row twice gives the same file two entries, and Read refuses that.
            File.WriteAllText(Path.Combine(folder, "places.json"), "{\"version\":1,\"places\":[" + row + "," + row + "]}");
            Assert.Throws<InvalidDataException>(() => store.Read());
        }

        [Fact]
        public void Saved_groups_rename_reorder_and_remove_with_the_revision_read() {
            var store = new GroupStore(folder);
            var group = NewGroup("Quarter", "a", "b", "c");
            // Revision starts at 0 and each accepted write adds one: Save gives 1, Rename 2 and
            // Reorder 3, which matches read.Revision.
            var saved = store.Save(0, group);
            saved = store.Rename(saved.Revision, group.Id, "Quarter close");
            saved = store.Reorder(saved.Revision, group.Id, new[] { Pdf("c"), Pdf("a"), Pdf("b") });
            var read = new GroupStore(folder).Read();
            Assert.Equal(3, read.Revision);
            Assert.Equal("Quarter close", read.Groups[0].Name);
            Assert.Equal(new[] { Pdf("c"), Pdf("a"), Pdf("b") }, read.Groups[0].Members.Select(m => m.Path));
            Assert.Empty(store.Remove(read.Revision, group.Id).Groups);
        }

        [Fact]
        public void Saved_groups_refuse_stale_revisions_bad_names_partial_orders_and_repeated_keys() {
            var store = new GroupStore(folder);
            var group = NewGroup("Quarter", "a", "b");
            store.Save(0, group);
            // Revision 0 is stale once the Save has made it 1, so the call raises
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => store.Rename(0, group.Id, "Stale"));
            Assert.Throws<InvalidDataException>(() => store.Rename(1, group.Id, " padded "));
            // A reorder must name every member exactly once; leaving out b here, or listing a
            // twice on the next line, is refused.
            Assert.Throws<InvalidDataException>(() => store.Reorder(1, group.Id, new[] { Pdf("a") }));
            Assert.Throws<InvalidDataException>(() => store.Reorder(1, group.Id, new[] { Pdf("a"), Pdf("a") }));
            Assert.Throws<InvalidOperationException>(() => store.Remove(1, Guid.NewGuid().ToString("N")));
            // The refused calls above leave the revision at 1; quarter differs from the saved
            // Quarter only in case and is refused.
            Assert.Throws<InvalidDataException>(() => store.Save(1, NewGroup("quarter", "c")));
            Assert.Throws<InvalidDataException>(() => store.Save(1, NewGroup("Twice", "c", "c")));
            File.WriteAllText(Path.Combine(folder, "groups.json"), "{\"version\":1,\"v\\u0065rsion\":1,\"revision\":0,\"groups\":[]}");
            Assert.Throws<InvalidDataException>(() => store.Read());
        }
    }
}
