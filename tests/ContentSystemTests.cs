/*
 * Unit tests for content-system helpers that share static state: splitting search words and
 * highlighting them in TextMeshPro text, PermissionManager checks and change notifications,
 * type-restricted JSON decoding of space setups, version migration of viewer setups, and
 * file-extension lookups. xUnit builds a new instance for each test, so the constructor resets the
 * global permission before every test. PermissionManager's state is static, so a value left by one
 * test would carry into the next.
 */
using System;
using System.IO;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Newtonsoft.Json;
using BelvoTo.ContentSystem.PermissionSystem;
using TMPro;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    public class ContentSystemTests : TestBase
    {
        public ContentSystemTests()
        {
            // Grants Any with no block override, so a test starts fully permitted unless it sets
            // something narrower.
            PermissionManager.SetPermission(new SynergyPermission { UserPermission = UserPermission.Any, OverrideBlockPermission = false });
        }

        [Fact]
        public void Search_words_are_split_lowered_and_marked_once_in_text()
        {
            // Spaces, a tab and a newline all split words, and runs of them leave no empty
            // entries. The result is lower-cased: "Pump" becomes "pump".
            var words = SearchUtility.GetActualSearchWords("  Pump\tROOM\n b ");
            Assert.Equal(new[] { "pump", "room", "b" }, words);
            Assert.Empty(SearchUtility.GetActualSearchWords(null));

            var label = new GameObject("label").AddComponent<TextMeshProUGUI>();
            label.text = "<b>Pump</b> room pump";
            // Matching ignores case and the existing <b> tags are dropped. Only the first "Pump"
            // and "room" get a mark; the trailing "pump" stays plain.
            Assert.Equal("<mark=#0000ffaa>Pump</mark> <mark=#0000ffaa>room</mark> pump", SearchUtility.HighlightWordsInTMP(label, new[] { "room", "pump" }));
            SearchUtility.ClearTMPOfHighlight(label);
            // Clearing removes the marks and leaves the text without the original bold tags.
            Assert.Equal("Pump room pump", label.text);
        }

        /// <summary>
        /// Guest and Viewer meet only the combined Guest|Viewer requirement. Author and Admin meet
        /// Author but not that combination. None fails every requirement, including Any.
        /// </summary>
        [Theory]
        [InlineData(UserPermission.Guest, false, true, true)]
        [InlineData(UserPermission.Viewer, false, true, true)]
        [InlineData(UserPermission.Author, true, false, true)]
        [InlineData(UserPermission.Admin, true, false, true)]
        [InlineData(UserPermission.None, false, false, false)]
        public void Each_user_permission_is_answered_for_author_viewer_and_any_rights(UserPermission user, bool author, bool guestOrViewer, bool any)
        {
            PermissionManager.SetPermission(user);
            // Builds a requirement that sets only UserPermission, leaving the other
            // SynergyPermission fields at their defaults.
            bool Has(UserPermission required) => PermissionManager.HasPermission(new SynergyPermission { UserPermission = required });

            Assert.Equal(author, Has(UserPermission.Author));
            Assert.Equal(guestOrViewer, Has(UserPermission.Guest | UserPermission.Viewer));
            Assert.Equal(any, Has(UserPermission.Any));
        }

        [Fact]
        public void A_block_denies_and_permission_holders_hear_each_change()
        {
            var edit = new SynergyPermission { UserPermission = UserPermission.Author };
            var seen = new System.Collections.Generic.List<bool>();
            edit.Initialize();
            // The handler is attached after Initialize, so the list holds only notifications from
            // the steps below.
            edit.PermissionStateChanged += seen.Add;

            PermissionManager.SetPermission(UserPermission.Viewer);
            PermissionManager.SetPermission(UserPermission.Admin);
            PermissionManager.GlobalBlock = true;
            edit.Teardown();

            // Each of the four steps produces exactly one notification, and the values arrive in
            // this order.
            Assert.Equal(new[] { true, false, true, false }, seen);
            // While GlobalBlock is set, even a requirement of Any is denied.
            Assert.False(PermissionManager.HasPermission(new SynergyPermission { UserPermission = UserPermission.Any }));
            PermissionManager.GlobalBlock = false; // static: the next test starts unblocked
        }

        [Fact]
        public void Space_json_keeps_every_viewer_setup_type_and_refuses_other_types()
        {
            // Creates one instance of every type registered in RestrictedJsonTypes through its
            // parameterless constructor.
            var setups = ContentSpaceSetup.RestrictedJsonTypes.Values.Select(t => (ContentViewerSetup)Activator.CreateInstance(t)).ToList();
            var json = JsonHelper.ToJson(new ContentSpaceSetup { Title = "All", PermanentContentViewers = setups });

            var decoded = ContentSpaceSetup.DecodeFromJson(json);

            // Decoding keeps the concrete type of each setup and their order.
            Assert.Equal(setups.Select(s => s.GetType()), decoded.PermanentContentViewers.Select(s => s.GetType()));
            var foreign = json.Replace("BelvoTo.ContentSystem.ModelViewerSetup", "BelvoTo.ContentSystem.ContentSpaceSetup");
            // Renaming a type in the JSON to ContentSpaceSetup, a type the test expects the
            // viewer-setup map to reject, makes decoding throw.
            Assert.Throws<JsonSerializationException>(() => ContentSpaceSetup.DecodeFromJson(foreign));
        }

        [Fact]
        public void Older_json_setups_are_migrated_to_the_current_version()
        {
            var old = new ProcedureViewerSetup { Version = "2.3.0" };
            var newer = new ProcedureViewerSetup { Version = "2.10.0" };

            old.Migrate();
            newer.Migrate();

            // "2.3.0" counts as older than "2.10.0", so versions compare by number per component.
            // An ordinal string comparison would rank "2.10.0" first.
            Assert.True(old.LockedState);
            Assert.False(newer.LockedState);
            // Migration also stamps the running application's version onto the migrated setup.
            Assert.Equal(ApplicationInformationUtility.Instance.VersionString, old.Version);
        }

        [InlineData("notes.txt", ContentType.Undefined, FileType.Other)]
        public void File_extensions_map_to_content_and_file_types(string name, ContentType contentType, FileType fileType)
        {
            // Path.GetExtension returns ".txt", and trimming the dot leaves "txt".
            var extension = Path.GetExtension(name).TrimStart('.');
            // The content-type lookup receives the upper-cased "TXT".
            Assert.Equal(contentType, FileUtilities.GetContentTypeFromFileExtension(extension.ToUpper()));
            Assert.Equal(fileType, FileUtilities.GetFileType(extension));
            // The Web file type maps to the extension "text". This check and the next do not
            // depend on the data row.
            Assert.Equal("text", FileUtilities.GetExtension(FileType.Web));
            Assert.Contains("web", FileUtilities.GetContentTypeFileExtensions(ContentType.WebBrowser | ContentType.Text));
        }
    }
}
