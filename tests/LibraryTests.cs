/*
 * Tests BoxClient against the file-backed account that Host sets up. They cover pattern-matched
 * downloads with delete patterns and limits, the refusal to delete recently changed files, the
 * refusal to write outside the output folder, and a single retry after an unauthorised reply. They
 * also check that ItemMoniker round-trips values containing its delimiter.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PriraTor.Connectors.Box.Library;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Sdk.Service;
using Xunit;

namespace PriraTor.Connectors.Box.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void DownloadFiles_takes_the_matching_files_deletes_the_delete_matches_and_leaves_files_in_use()
        {
            using (var host = new Host())
            {
                var folder = host.Folder("In");
                // This is a folder whose name matches *.pdf. It must not be downloaded and must
                // stay in the listing.
                host.Folder("sub.pdf", folder);
                host.File("a.pdf", folder);
                host.File("B.TIF", folder);
                host.File("c.xml", folder);
                host.File("d.doc", folder);
                // The busy files keep fresh content, so they are in use. They match the download
                // pattern and the delete pattern but must both stay untouched.
                host.File("busy.pdf", folder, is_new: true);
                host.File("busy.xml", folder, is_new: true);

                // With false and 0, a.pdf stays in Box after its download. c.xml matches only the
                // delete pattern and is the one file removed. d.doc matches neither pattern.
                var result = host.Box.DownloadFilesAsync(folder, "*.pdf|*.tif", "*.xml", host.Output, false, 0).Result;

                Assert.True(result.Success, result.ErrorMessage);
                // B.TIF is taken because *.tif matched it regardless of case.
                Assert.Equal(new[] { "B.TIF", "a.pdf" }, host.Downloaded());
                Assert.Equal(new[] { "sub.pdf", "a.pdf", "B.TIF", "busy.pdf", "busy.xml", "d.doc" }, host.Names(folder));
            }
        }

        [Fact]
        public void DownloadFiles_takes_at_most_the_limit()
        {
            using (var host = new Host())
            {
                host.File("a.pdf");
                host.File("b.pdf");
                host.File("c.pdf");

                // With true, downloaded files leave Box, and the limit of 2 stops after a and b.
                // The empty delete pattern removes nothing, so only c.pdf remains.
                Assert.True(host.Box.DownloadFilesAsync(null, "*.pdf", "", host.Output, true, 2).Result.Success);

                Assert.Equal(new[] { "a.pdf", "b.pdf" }, host.Downloaded());
                Assert.Equal(new[] { "c.pdf" }, host.Names());
            }
        }

        [Fact]
        public void DeleteFile_leaves_a_file_changed_in_the_last_30_seconds()
        {
            using (var host = new Host())
            {
                var changed = host.File("changed.pdf", is_new: true);
                var old = host.File("old.pdf");

                // The changed file's content is fresh, so its delete is refused and the file
                // stays. The backdated file goes.
                Assert.False(host.Box.DeleteFileAsync(changed).Result.Success);
                Assert.True(host.Box.DeleteFileAsync(old).Result.Success);
                Assert.Equal(new[] { "changed.pdf" }, host.Names());
            }
        }

        [Fact]
        public void DownloadFile_refuses_a_name_that_resolves_outside_the_output_folder()
        {
            using (var host = new Host())
            {
                // The file is stored in Box under a name that climbs out of the output folder.
                var id = host.File("x.pdf", box_name: "../escape");

                var result = host.Box.DownloadFileAsync(id, host.Output, false).Result;

                Assert.False(result.Success);
                // Besides the failed result, nothing may be written next to the output folder
                // under Root.
                Assert.False(File.Exists(Path.Combine(host.Root, "escape.pdf")));
            }
        }

        /// <summary>Hands out the given access tokens one at a time.</summary>
        private class Session : ISession
        {
            private readonly string[] _tokens;
            /// <summary>
            /// The index of the next token to hand out. It counts past the end; the Math.Min below
            /// clamps it.
            /// </summary>
            private int _next;

            public Session(params string[] tokens) { _tokens = tokens; }

            public OAuthClient Client { get; } = new OAuthClient { RedirectUri = new Uri("http://localhost") };
            public OAuthToken CurrentToken { get; private set; }

            public Task<OAuthToken> GetTokenAsync() =>
                Task.FromResult(CurrentToken = new OAuthToken { AccessToken = _tokens[Math.Min(_next++, _tokens.Length - 1)], ExpiresAt = DateTime.Now.AddHours(1) });

            /// <summary>
            /// Only the current token is cleared; the next GetTokenAsync moves on to the next token
            /// in the list.
            /// </summary>
            public void Invalidate() => CurrentToken = null;
            public void LogOut() => Invalidate();
        }

        [Fact]
        public void A_request_refused_as_unauthorised_is_retried_once_after_the_session_is_invalidated()
        {
            using (var host = new Host())
            {
                host.Folder("Docs");
                // The connect and the first request's new session get no access token.
                var retrying = new BoxClient(host.Context, new Session("", "", "token"), true);
                var not_retrying = new BoxClient(host.Context, new Session("", "", "token"), false);
                retrying.ConnectAsync().Wait();
                not_retrying.ConnectAsync().Wait();

                // The retrying client gets "token" on its second try and sees the folder made
                // above.
                Assert.Equal("Docs", retrying.GetFolderChildrenAsync().Result.Value[0].Name);
                // Without retry, the refusal of the empty token is returned as it stands.
                Assert.Equal(StatusCodes.Unauthorised, not_retrying.GetFolderChildrenAsync().Result.StatusCode);
            }
        }

        [Fact]
        public void ItemMoniker_round_trips_a_name_and_an_id_that_hold_the_delimiter()
        {
            // Both the name and the id contain "||", so the round trip fails if the delimiter
            // inside a value is mistaken for a separator.
            var moniker = ItemMoniker.Deserialise(new ItemMoniker { Name = "A || B", Id = "1||2" }.Serialise());

            Assert.Equal("A || B", moniker.Name);
            Assert.Equal("1||2", moniker.Id);
        }
    }
}
