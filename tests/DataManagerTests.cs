/*
 * Checks the list, action, document and settings managers against the SFServer from the base
 * fixture. Each test seeds the server with its Add calls, builds the manager under test around
 * that same server, then calls SignIn before any manager call. The list and action managers read
 * IdLogin from Users.CurrentUser, and the document and settings tests pass
 * Users.CurrentUser.IdLogin in explicitly. Results are checked by projecting IDs, counts, setting
 * values or image sizes. The private Size helper decodes a returned image to compare its
 * dimensions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Models;
using SkiaSharp;
using Xunit;

namespace Skeleton.Mobile.Framework.Tests
{
    public class DataManagerTests : ManagerTests
    {
        #region Lists

        [Fact]
        public async Task Lists_AllShapes_PassLimitAndDisplayNameToTheServer()
        {
            // The three items give list "Sizes" the numeric string IDs 1, 2 and 3, so the
            // assertions below can parse, filter, cut and sum them.
            Server.AddListItem("Sizes", "1", "Small");
            Server.AddListItem("Sizes", "2", "Large");
            Server.AddListItem("Sizes", "3", "Extra large");
            TestListManager lists = new TestListManager(Server, Users);
            await SignIn();

            Assert.Equal(new[] { "1", "2", "3" }, (await lists.GetLocalizedListWithStringId("Sizes", Token)).Select(item => item.ID));
            // The display name "LARGE" appears in both "Large" and "Extra large", so the expected
            // IDs 2 and 3 show the filter ignores case and matches part of a name.
            Assert.Equal(new[] { 2, 3 }, (await lists.GetLocalizedListWithIntId("Sizes", Token, displayName: "LARGE")).Select(item => item.ID));
            // A limit of 2 keeps the first two items in the order they were added, so the result
            // is 1 and 2.
            Assert.Equal(new[] { 1, 2 }, (await lists.GetListWithIntId("Sizes", Token, limit: 2)).Select(item => item.ID));
            Assert.Equal("Small", (await lists.GetListWithStringId("Sizes", Token, limit: 1)).Single().DisplayName);
#pragma warning disable CS0618
            Assert.Equal(3, (await lists.GetAllList("Sizes")).Count);
            // The sum 1 + 2 + 3 = 6 shows that all three string IDs were parsed to ints.
            Assert.Equal(6, (await lists.GetAllListWithIntID("Sizes")).Sum(item => item.ID));
            Assert.Single(await lists.GetAllListAsIDItemWithIntID("Sizes", limit: 1));
#pragma warning restore CS0618
        }

        [Fact]
        public async Task Lists_AnIdThatIsNoNumber_GivesNullInAnIntList()
        {
            Server.AddListItem("Colors", "red", "Red");
            TestListManager lists = new TestListManager(Server, Users);
            await SignIn();

            // A single ID that is no number, such as "red", makes each int-keyed list come back
            // null as a whole, while the string-keyed list still returns the item.
            Assert.Null(await lists.GetLocalizedListWithIntId("Colors", Token));
            Assert.Null(await lists.GetListWithIntId("Colors", Token));
            Assert.Single(await lists.GetListWithStringId("Colors", Token));
        }

        #endregion

        #region Actions

        [Fact]
        public async Task Actions_LoadThenCheck()
        {
            Server.AddAction("Orders", 7, "Edit");
            TestActionManager actions = new TestActionManager(Server, Users);
            await SignIn();

            // LoadActions has to run first; CheckOnly then answers from the actions loaded for
            // entity 7 of "Orders".
            Assert.True(await actions.LoadActions(7, "Orders", Token));
            Assert.True(actions.CheckOnly(7, "Orders", "Edit"));
            Assert.False(actions.CheckOnly(7, "Orders", "Cancel"));
        }

        [Fact]
        public void Actions_CheckOnlyBeforeAnyLoad_GivesFalseAndWritesAnErrorRecord()
        {
            using StringWriter log = new StringWriter();
            // The Trace output goes to a StringWriter so the error record written by CheckOnly can
            // be searched. Trace.Listeners is shared by the whole process, so the finally block
            // removes the listener; otherwise later tests would write into a disposed writer.
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                // The test never signs in and loads nothing, so CheckOnly has to answer false from
                // its empty state.
                Assert.False(new TestActionManager(Server, Users).CheckOnly(7, "Orders", "Edit"));
                Assert.Contains("| ERROR | ActionManager.CheckOnly called without LoadActions", log.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public async Task Actions_CheckAndLoadLoadsOnceThenAnswersFromTheCache_AFailedLoadGivesFalse()
        {
            Server.AddAction("Orders", 7, "Edit");
            TestActionManager actions = new TestActionManager(Server, Users);
            await SignIn();

            Assert.True(await actions.CheckAndLoad(7, "Orders", Token, "Edit"));
            // "Cancel" is added on the server only after the first load, so the false result shows
            // the second call answered from the cache for entity 7 and did not load again.
            Server.AddAction("Orders", 7, "Cancel");
            Assert.False(await actions.CheckAndLoad(7, "Orders", Token, "Cancel"));

            // With the server unreachable, the new entity 8 forces a load that fails, and
            // CheckAndLoad returns false instead of throwing.
            Server.IsReachable = false;
            Assert.False(await actions.CheckAndLoad(8, "Orders", Token, "Edit"));
        }

        #endregion

        #region Documents and settings

        [Fact]
        public async Task Documents_AsStoredResizedOrCropped_UnknownIdGivesNull()
        {
            byte[] content;
            // A blank 64×48 bitmap gives a known 4:3 source. ToArray copies the encoded PNG bytes,
            // so they outlive the disposed bitmap.
            using (SKBitmap picture = new SKBitmap(64, 48))
            {
                content = picture.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
            Server.AddDocument(1, "picture.png", content);
            TestDocumentManager documents = new TestDocumentManager(Server);
            await SignIn();
            Guid idLogin = Users.CurrentUser.IdLogin;

            Assert.Equal(content, (await documents.GetDocument(1, idLogin, Token)).Content);
            // With width 32 and no height, Resize keeps the aspect ratio: 64×48 halved gives
            // 32×24.
            Assert.Equal((32, 24), Size(await documents.GetImageDocument(1, 32, null, ImageDocumentEffects.Resize, idLogin, Token)));
            // The effect can be given as the enum or as its name; Crop returns exactly the 20×10
            // box asked for.
            Assert.Equal((20, 10), Size(await documents.GetImageDocument(1, 20, 10, "Crop", idLogin, Token)));
            // With both sides given, Resize returns 16×16 and drops the 4:3 ratio. This overload
            // takes no idLogin.
            Assert.Equal((16, 16), Size(await documents.GetImageDocument(1, 16, 16, "Resize", Token)));
            // An ID the server does not know gives null, not an exception.
            Assert.Null(await documents.GetDocument(2, idLogin, Token));
        }

        [Fact]
        public async Task Settings_AllOrTheOneNamed()
        {
            Server.AddSetting("Theme", "Dark");
            Server.AddSetting("Language", "en");
            TestSettingsManager settings = new TestSettingsManager(Server);
            await SignIn();
            Guid idLogin = Users.CurrentUser.IdLogin;

            // Without a name, all settings come back; with the name "Theme", only that one does.
            Assert.Equal(2, (await settings.GetSettings(idLogin, Token)).Count);
            Assert.Equal("Dark", (await settings.GetSettings(idLogin, Token, "Theme")).Single().Value);
        }

        #endregion

        /// <summary>
        /// Decodes the document's bytes with SKCodec. It asserts that the returned image is still a
        /// PNG, then reads the width and height from the codec's info.
        /// </summary>
        private static (int, int) Size(Document document)
        {
            using SKCodec codec = SKCodec.Create(new MemoryStream(document.Content));
            Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
            return (codec.Info.Width, codec.Info.Height);
        }
    }
}
