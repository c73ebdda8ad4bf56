/*
 * Runs the catalogue stub on a free loopback port and points the shared settings at it.
 * BuildNewList then looks up books over HTTP. The tests check that title, author and cover come
 * from the file name or the tags through the lookup, and when no lookup is made. One test checks
 * that a wrong secret surfaces as an error. Another checks that a signed URL is encoded as the
 * server expects.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AudiobookPlayer.Code;
using Catalogue;
using Xunit;

namespace AudiobookPlayer.Tests
{
    public class CatalogueLookupTests : IDisposable
    {
        private const string AccessKey = "test-access";
        private const string SecretKey = "test-secret";
        private readonly string _Folder = TestFiles.NewFolder();
        private readonly string _Location;
        private readonly CatalogueServer _Server;

        public CatalogueLookupTests()
        {
            // Port 0 makes the system pick a free port. The probe is stopped so the server can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _Location = "localhost:" + port;
            _Server = new CatalogueServer(port, AccessKey, SecretKey);
            // The settings are static and shared, so each test's constructor sets them again after
            // any earlier test changed them.
            Properties.Settings.Default.awsLocation = _Location;
            Properties.Settings.Default.awsAccessKey = AccessKey;
            Properties.Settings.Default.awsSecretKey = SecretKey;
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, freeing the port.
            _Server.Stop();
        }

        [Theory]
        [InlineData("01 - Mara Quill - The Silent Sea - Unabridged.wav")]
        [InlineData("The Silent Sea - Mara Quill.wav")]
        public void FileNameFindsTheBookAndItsCover(string fileName)
        {
            var list = AudiobookList.BuildNewList(new[] { TestFiles.Wav(_Folder, fileName, 1) });

            Assert.Equal("The Silent Sea", list.Title);
            Assert.Equal("Mara Quill", list.Artist);
            Assert.True(File.Exists(list.CoverArtFile));
        }

        [Fact]
        public void TagsStayAndTheCoverComesFromTheCatalogue()
        {
            string part = TestFiles.Wav(_Folder, "01.wav", 1);
            // The part is tagged without a picture. The tags stay and only the cover comes from
            // the catalogue.
            TestFiles.Tag(part, "Stars over Harrow", new[] { "Tobias Wren" }, false);

            var list = AudiobookList.BuildNewList(new[] { part });

            Assert.Equal("Stars over Harrow", list.Title);
            Assert.Equal("Tobias Wren", list.Artist);
            Assert.True(File.Exists(list.CoverArtFile));
        }

        [Fact]
        public void TagAlbumStaysWhenTheLookupFindsNothing()
        {
            string part = TestFiles.Wav(_Folder, "Part 01.wav", 1);
            // The album artists are null and the catalogue has no match, so the album tag remains
            // the title.
            TestFiles.Tag(part, "A Book Not Listed", null, false);

            Assert.Equal("A Book Not Listed", AudiobookList.BuildNewList(new[] { part }).Title);
        }

        [Fact]
        public void FileNameOfDigitsOnlyMakesNoLookup()
        {
            string part = TestFiles.Wav(_Folder, "01.wav", 1);

            // With no tags and a name of digits only, the title falls back to the full path.
            Assert.Equal(part, AudiobookList.BuildNewList(new[] { part }).Title);
        }

        [Fact]
        public void NoAccessKeyMakesNoLookup()
        {
            Properties.Settings.Default.awsAccessKey = "";
            string part = TestFiles.Wav(_Folder, "The Silent Sea - Mara Quill.wav", 1);

            // An empty access key skips the lookup even for a name the catalogue would match.
            Assert.Equal(part, AudiobookList.BuildNewList(new[] { part }).Title);
        }

        [Fact]
        public void WrongSecretKeyIsRefused()
        {
            Properties.Settings.Default.awsSecretKey = "wrong";
            string part = TestFiles.Wav(_Folder, "The Silent Sea - Mara Quill.wav", 1);

            // The server answers 403, and the WebException passes out of BuildNewList uncaught.
            Assert.Throws<WebException>(() => AudiobookList.BuildNewList(new[] { part }));
        }

        [Fact]
        public void SignedQueryStringIsEncodedAndAccepted()
        {
            // The space and the asterisk are given raw, so Sign must encode them itself.
            string url = new AmazonSignedRequest(AccessKey, SecretKey, _Location).Sign("Operation=ItemSearch&SearchIndex=Books&Title=The Silent*");

            // RFC 3986 style: a space becomes %20 and an asterisk becomes %2A.
            Assert.Contains("Title=The%20Silent%2A", url);
            using (var response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
            {
                // OK means the server, re-encoding the parsed parameters, computed the same
                // signature as Sign.
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
        }
    }
}
