/*
 * Signs a user in through an interactive browser prompt, then for each pair of backslash-separated
 * folder paths walks down a SharePoint site's default drive and the user's own drive to the named
 * folders. It lists the files in both folders, following paging links, and then sends a copy
 * request for a fixed item. Any exception is handed to MainWindow.SharedApp.ProcessError. A
 * separate token provider class gets tokens through integrated Windows authentication using an
 * MSAL public client.
 */
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Sites.Item.Drive;

namespace Spanner2
{
	public static class MSGraphClient
    {
        /// <summary>
        /// Item1 of each tuple is a folder path in the site drive and Item2 is a folder path in the
        /// signed-in user's drive, both written with backslashes.
        /// </summary>
        public static async Task ProcessSharePointTasks(string clientId, string tenantId, string siteId,
            List<Tuple<string,string>> sitesDrives)
        {
            // require delegated user based access
            var scopes = new[] { "Files.ReadWrite", "Sites.Read.All" };
            // Values from app registration
            var clientId2 = clientId;
            var tenantId2 = tenantId;

            var options = new InteractiveBrowserCredentialOptions
            {
                ClientId = clientId2,
                TenantId = tenantId2
            };
            var interactiveCreds = new InteractiveBrowserCredential(options);

            GraphServiceClient graphClient2 =
            new GraphServiceClient(interactiveCreds, scopes);

            try
            {
                // Both drive ids are resolved once, before the loop, and are reused for every
                // tuple.
                var siteDriveIDMsgs = await graphClient2.Sites[siteId].Drive.GetAsync();
                var meDriveIDMsgs = await graphClient2.Me.Drive.GetAsync();
                var siteDriveID = siteDriveIDMsgs!.Id!;
                var meDriveID = meDriveIDMsgs!.Id!;
                string subSiteDriveID = "root";
                string subMeDriveID = "root";

                foreach(var subTree in sitesDrives)
                {
                    // Resetting to "root" makes each tuple's walk start at the top of the drive
                    // instead of inside the previous tuple's folder.
                    subSiteDriveID = "root";
                    subMeDriveID = "root";
                    // For example, "\\Docs\\Reports\\" splits into "", "Docs", "Reports" and "";
                    // dropping the empty pieces leaves Docs then Reports, so leading, trailing or
                    // doubled separators do no harm.
                    var sitePaths = subTree.Item1.Split("\\").Where(s => s.Length > 0).ToList(); // path 1
                    var meDrivePaths = subTree.Item2.Split("\\").Where(s => s.Length > 0).ToList(); // path 2

                    foreach (var pth in sitePaths) // path 1
                    {
                        var pk = await graphClient2.Drives[siteDriveID].Items[subSiteDriveID].Children.GetAsync();
                        // Only the first page of children is searched, and the name match is
                        // case-sensitive. If nothing matches, First throws and the catch below
                        // ends the whole run.
                        subSiteDriveID = pk!.Value!.First(v => v != null && !string.IsNullOrEmpty(v.Name) && v.Name == pth).Id!;
                    }
                    foreach (var pth in meDrivePaths) // path 2
                    {
                        var pk = await graphClient2.Drives[meDriveID].Items[subMeDriveID].Children.GetAsync();
                        subMeDriveID = pk!.Value!.First(v => v != null && !string.IsNullOrEmpty(v.Name) && v.Name == pth).Id!;
                    }

                    // When a path has no segments, the id is still "root", so the drive's root
                    // folder is listed.
                    var driveItemsSitePath = await graphClient2.Drives[siteDriveID].Items[subSiteDriveID].Children.GetAsync();
                    var driveItemsMePath = await graphClient2.Drives[meDriveID].Items[subMeDriveID].Children.GetAsync();

                    // get all files in the site
                    var siteFilesData = Enumerable.Range(0, 0).Select(fn => new Tuple<string, string, DateTimeOffset>(string.Empty, string.Empty, default)).ToList();
                    var meFilesData = Enumerable.Range(0, 0).Select(fn => new Tuple<string, string, DateTimeOffset>(string.Empty, string.Empty, default)).ToList();
                    if (driveItemsSitePath != null)
                    {
                        if(driveItemsSitePath.Value != null)
                            siteFilesData = driveItemsSitePath.Value.Where(fn => fn.File != null).Select(fn => new Tuple<string, string, DateTimeOffset>(fn.Id!, fn.Name!, fn.LastModifiedDateTime!.Value)).ToList();

                        // Fetches each OdataNextLink page in turn and appends its files until the
                        // service stops sending a next link.
                        while (driveItemsSitePath!.OdataNextLink != null)
                        {
                            driveItemsSitePath = await graphClient2.Drives[siteDriveID].Items.WithUrl(driveItemsSitePath.OdataNextLink).GetAsync();
                            siteFilesData.AddRange(driveItemsSitePath!.Value!.Where(fn => fn.File != null).Select(fn => new Tuple<string, string, DateTimeOffset>(fn.Id!, fn.Name!, fn.LastModifiedDateTime!.Value)));
                        }
                    }
                    // get all files in the me drive
                    if (driveItemsMePath != null)
                    {
                        if(driveItemsMePath.Value != null)
                            meFilesData = (driveItemsMePath.Value.Where(fn => fn.File != null).Select(fn => new Tuple<string, string, DateTimeOffset>(fn.Id!, fn.Name!, fn.LastModifiedDateTime!.Value)).ToList());

                        while (driveItemsMePath!.OdataNextLink != null)
                        {
                            driveItemsMePath = await graphClient2.Drives[meDriveID].Items.WithUrl(driveItemsMePath.OdataNextLink).GetAsync();
                            meFilesData.AddRange(driveItemsMePath!.Value!.Where(fn => fn.File != null).Select(fn => new Tuple<string, string, DateTimeOffset>(fn.Id!, fn.Name!, fn.LastModifiedDateTime!.Value)));
                        }
                    }
                    // test copy from drive to drive
                    var cpy = new Microsoft.Graph.Drives.Item.Items.Item.Copy.CopyPostRequestBody()
                    {
                        ParentReference = new ItemReference()
                        {
                            DriveId = "b!0bUUov1cK0mPW-zzcYWsgLePL4GIe6ROnlYcluFPD2FuyecxNcZzQqA2wSeA1dYW",
                            Id = "01WXJKYORTP3CEEGYJPRH2KC5ZBZU2F3O2"
                        },
                        Name = "xxY.png"
                    };
                    // The request is built rather than posted directly, so that a query parameter
                    // can be added to its URI before it is sent.
                    var cri = graphClient2.Drives[siteDriveID].Items["017RRXGAX5A3SGK4CVZFFL3UUIPRPL7QET"].Copy.ToPostRequestInformation(cpy);
                    // conflictBehavior=replace makes the copy overwrite an item of the same name
                    // at the destination. Adding "?" assumes the built URI has no query string
                    // yet.
                    cri.URI = new Uri(cri.URI.OriginalString + "?@microsoft.graph.conflictBehavior=replace");
                    await graphClient2.RequestAdapter.SendAsync(cri, Microsoft.Graph.Models.DriveItem.CreateFromDiscriminatorValue);
                }
            }
            catch (Exception ex)
            {
                // An error in any tuple also stops the tuples after it, because the loop sits
                // inside this try.
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
    /// <summary>
    /// Kiota token provider that gets Graph tokens for the current Windows account without
    /// prompting the user.
    /// </summary>
    public class IntegratedWindowsTokenProvider : Microsoft.Kiota.Abstractions.Authentication.IAccessTokenProvider
    {
        private readonly Microsoft.Identity.Client.IPublicClientApplication _publicClient;

        public IntegratedWindowsTokenProvider(string clientId, string tenantId)
        {
            _publicClient = Microsoft.Identity.Client.PublicClientApplicationBuilder
                .Create(clientId)
                .WithTenantId(tenantId)
                .Build();
            AllowedHostsValidator = new Microsoft.Kiota.Abstractions.Authentication.AllowedHostsValidator();
        }
        public Microsoft.Kiota.Abstractions.Authentication.AllowedHostsValidator AllowedHostsValidator { get; }

        /// <summary>
        /// The uri and context arguments are ignored, and each call asks MSAL for a token with the
        /// fixed scopes below.
        /// </summary>
        public async Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            try
            {
                var scopes = new[] { "User.Read", "Files.Read" };

                var result = await _publicClient.AcquireTokenByIntegratedWindowsAuth(scopes).ExecuteAsync();
                return result.AccessToken;
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
                // On failure the error is reported, and the caller gets null instead of a token.
                return null;
            }
        }

    }
}
