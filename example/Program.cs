// The app's part: it sets up the device, derives the managers around the web service's
// stand-in, and runs every job of the library once.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Skeleton.Mobile.Framework.Data.Configuration;
using Skeleton.Mobile.Framework.Data.SF.Contracts.Models;
using Skeleton.Mobile.Framework.Data.SF.Contracts.WebRepositories;
using Skeleton.Mobile.Framework.Data.SF.Managers;
using Skeleton.Mobile.Framework.Data.SF.Models;
using Skeleton.Mobile.Framework.Device;
using Skeleton.Mobile.Framework.Stubs;
using SkiaSharp;

// SFServer rejects any login whose signature differs from this one. It checks request keys hashed
// with this signature, using the same rule Authentication.GetKey uses.
const string AppSignature = "example-app-signature";
// GetTempFileName creates an empty file, so the first Device loads no variables. The second Device
// below reads back whatever was written in the meantime.
string settingsFile = Path.GetTempFileName();
CancellationToken token = CancellationToken.None;

// Device.Instance is static. The 1 becomes DeviceManager.PushNotificationPlatformId.
Device.Instance = new Device(AppSignature, 1, settingsFile);
// ErrorLog writes only through Trace, so without this listener its records would not reach the
// console.
Trace.Listeners.Add(new ConsoleTraceListener());

SFServer server = new SFServer(AppSignature);
// The Colors ids are not numbers, so Colors is only read through the string-id calls. The Sizes
// ids "1" and "2" give the int-id sum below as 1 + 2 = 3.
server.AddListItem("Colors", "red", "Red");
server.AddListItem("Colors", "green", "Green");
server.AddListItem("Sizes", "1", "Small");
server.AddListItem("Sizes", "2", "Large");
// SFServer matches actions by table and item id, so item 7 of Orders gets both actions and item 8
// gets none.
server.AddAction("Orders", 7, "Edit");
server.AddAction("Orders", 7, "Cancel");
// Creates a 64x48 bitmap, fills it with teal and stores it as PNG bytes under document id 1; the
// bitmap is disposed once it is encoded.
using (SKBitmap picture = new SKBitmap(64, 48))
{
    picture.Erase(SKColors.Teal);
    server.AddDocument(1, "teal.png", picture.Encode(SKEncodedImageFormat.Png, 100).ToArray());
}
server.AddSetting("Theme", "Dark");
server.AddSetting("Language", "en");

// Every manager gets the same SFServer, so all of them share the seeded data, the accounts and the
// sessions.
AppConfigurationFactory factory = new AppConfigurationFactory(server);
AppUserManager users = new AppUserManager(server, factory);
// The login id is read through a lambda on each call. Because the lambda captures the users
// variable, it also sees the later reassignment of users.
AppListManager lists = new AppListManager(server, () => users.CurrentUser.IdLogin);
AppActionManager actions = new AppActionManager(server, () => users.CurrentUser.IdLogin);
AppDocumentManager documents = new AppDocumentManager(server);
AppSettingsManager settings = new AppSettingsManager(server);

Print("Register an account", await users.NewRegistration("Ann Example", "ann", "ann@example.org", "secret", "+100", token));
// While IsReachable is false, SFServer throws WebException from every call, so this sign-in cannot
// reach the account.
server.IsReachable = false;
Print("Sign in while the server is unreachable (no offline login)", await users.Login("ann", "secret", false, token));
server.IsReachable = true;
Print("Sign in, remembered", await users.Login("ann", "secret", true, token));
// Prints True when CheckAndRefreshLogin returns null.
Print("Keep the login valid", await LoginAssistant<User>.CheckAndRefreshLogin(token) == null);
// Kept for the document and settings calls, which take the login id as an argument.
Guid idLogin = users.CurrentUser.IdLogin;

Print("Lists: localized, string ids", (await lists.GetLocalizedListWithStringId("Colors", token)).Count);
Print("Lists: localized, int ids", (await lists.GetLocalizedListWithIntId("Sizes", token)).Sum(item => item.ID));
// SFServer keeps only the first limit items when limit is above 0, so this count is 1.
Print("Lists: int ids, limit 1", (await lists.GetListWithIntId("Sizes", token, limit: 1)).Count);
// SFServer matches names by case-insensitive containment, so "gre" finds only Green; Single throws
// unless exactly one item matches.
Print("Lists: string ids, named 'gre'", (await lists.GetListWithStringId("Colors", token, displayName: "gre")).Single().ID);
#pragma warning disable CS0618
// CS0618, the warning for obsolete calls, is off only around these three calls.
Print("Lists: obsolete forms", $"{(await lists.GetAllList("Colors")).Count} {(await lists.GetAllListWithIntID("Sizes")).Count} {(await lists.GetAllListAsIDItemWithIntID("Sizes")).Count}");
#pragma warning restore CS0618

Print("Actions: load item 7", await actions.LoadActions(7, "Orders", token));
Print("Actions: item 7 may Cancel", actions.CheckOnly(7, "Orders", "Cancel"));
Print("Actions: item 8 may Edit", await actions.CheckAndLoad(8, "Orders", token, "Edit"));

Document document = await documents.GetDocument(1, idLogin, token);
Print("Document", $"{document.Name}, {Size(document)}");
// With only a width given, SFServer keeps the aspect ratio: 48 * 32 / 64 = 24, which gives 32x24.
Print("Image resized to width 32", Size(await documents.GetImageDocument(1, 32, null, ImageDocumentEffects.Resize, idLogin, token)));
// The crop takes a 20x20 square around the centre, starting at ((64 - 20) / 2, (48 - 20) / 2) =
// (22, 14).
Print("Image cropped to 20x20", Size(await documents.GetImageDocument(1, 20, 20, "Crop", idLogin, token)));
// Both sides are given, so the 4:3 ratio is not kept and the result is 16x16.
Print("Image resized to 16x16, no login", Size(await documents.GetImageDocument(1, 16, 16, "Resize", token)));

// Two settings were added, so this count is 2, and the Theme filter finds Dark.
Print("Settings: all", (await settings.GetSettings(idLogin, token)).Count);
Print("Settings: Theme", (await settings.GetSettings(idLogin, token, "Theme")).Single().Value);

Print("Edit the profile", await users.EditUser("Ann E.", "ann", "ann@example.com", "+101", token));
Print("Change the password", await users.ChangePassword("secret2", "secret", token));

// SFServer keeps one subscription per app id and user id, and drops any entry with that pair
// before adding the new one.
await users.RegisterDevice("example-app", "push-token-1", token);
await users.RegisterDevice("example-app", "push-token-2", token);
await users.RegisterDevice("example-app", token);
Print("Push: subscribed tokens", string.Join(",", server.Subscriptions.Select(s => s.Token)));
await users.UnregisterDevice("example-app", token);
// SFServer unsubscribes by token alone and removes every entry with that token.
Print("Push: subscriptions after unregistering", server.Subscriptions.Count);

// A restart: the remembered login is read back from the settings file.
Device.Instance = new Device(AppSignature, 1, settingsFile);
// A fresh manager starts with no current user; the list and action lambdas now read this instance.
users = new AppUserManager(server, factory);
Print("Sign in from the remembered login", await users.TryPermanentLogin(token));
Print("Sign out", await users.Logout(token));

Print("Ask for a password reset", await users.ResetPassword("ann@example.com", "ann", token));
// The arguments are display name, user name, outside application, outside id, e-mail and phone.
// This account has no password, so a password sign-in in SFServer cannot find it.
Print("Register an outside account", await users.NewRegistration("Bob Outside", "bob", "ExampleID", "ext-42", "bob@example.org", "+102", token));
// SFServer matches both the outside id and the application; on success the current user's display
// name is printed.
Print("Sign in with the outside account", await users.ExternalLogin("ext-42", "ExampleID", false, token) ? users.CurrentUser.UserDisplayName : "failed");

File.Delete(settingsFile);

static void Print(string job, object result)
{
    Console.WriteLine($"== {job}: {result}");
}

// DecodeBounds reads only the image header to get the size, without decoding the pixels.
static string Size(Document document)
{
    SKImageInfo info = SKBitmap.DecodeBounds(document.Content);
    return $"{info.Width}x{info.Height}, {document.Content.Length} bytes";
}

/// <summary>
/// SFServer implements every web repository interface, so the factory and each manager hand back
/// the same instance.
/// </summary>
class AppConfigurationFactory(SFServer server) : AbsConfigurationFactory
{
    /// <summary>
    /// Created once per factory; DateLogoutInUTC keeps its default value, false.
    /// </summary>
    public override SFMConfiguration SFMConfiguration { get; } = new SFMConfiguration();

    public override IDeviceTokenWebRepository GetDeviceTokenWebRepository() => server;
}

class AppUserManager(SFServer server, AbsConfigurationFactory factory) : UserManager<User>
{
    public override AbsConfigurationFactory ConfigurationFactory => factory;

    protected override IUserWebRepository GetWebRepository() => server;
}

class AppListManager(SFServer server, Func<Guid> idLogin) : ListManager<User>
{
    protected override Guid IdLogin => idLogin();

    protected override IListWebRepository GetWebRepository() => server;
}

class AppActionManager(SFServer server, Func<Guid> idLogin) : ActionManager<User>
{
    protected override Guid IdLogin => idLogin();

    protected override IActionWebRepository GetWebRepository() => server;
}

class AppDocumentManager(SFServer server) : DocumentManager
{
    protected override IDocumentWebRepository GetWebRepository() => server;
}

class AppSettingsManager(SFServer server) : SettingsManager<User>
{
    protected override ISettingsWebRepository GetSettingsWebRepository() => server;
}
