/*
 * Searches MusicBrainz for release groups and downloads front covers from the Cover Art Archive.
 * Both go through one request path that requires HTTPS, allows only approved hosts and follows a
 * limited number of redirects by hand. Search builds an escaped Lucene query, waits for a
 * process-wide one-second turn, reads a size-capped XML response and parses up to ten distinct
 * matches. DownloadCover accepts only a GUID and three fixed sizes, checks the declared content
 * type, reads at most 12 MiB and runs TryValidateCover. That method fully decodes the image and
 * checks its dimensions and format before any bytes are returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Veltator.Localfy
{
    /// <summary>
    /// Holds one parsed release group. The string fields default to empty so callers never see
    /// null.
    /// </summary>
    internal sealed class OnlineAlbumMatch
    {
        public string ReleaseGroupId = "";
        public string Title = "";
        public string Artist = "";
        public string FirstReleaseDate = "";
        public int FirstReleaseYear = 0;
        public string PrimaryType = "";

        /// <summary>
        /// Summary joins the year and the primary type: 1997 with "Album" gives "1997 · Album". A
        /// year of 0 with no type gives an empty string.
        /// </summary>
        public string Summary
        {
            get
            {
                List<string> parts = new List<string>();
                if (FirstReleaseYear >= 1000)
                {
                    parts.Add(FirstReleaseYear.ToString(CultureInfo.InvariantCulture));
                }
                if (!string.IsNullOrWhiteSpace(PrimaryType))
                {
                    parts.Add(PrimaryType);
                }
                return string.Join(" · ", parts.ToArray());
            }
        }
    }

    /// <summary>
    /// A result is either NotFound with null Bytes, or validated Bytes with ".jpg" or ".png"
    /// matching the decoded format.
    /// </summary>
    internal sealed class OnlineCoverResult
    {
        public byte[] Bytes;
        public string Extension = "";
        public bool NotFound;
    }

    /// <summary>
    /// Pairs a track with album fields that mirror OnlineAlbumMatch, plus an artwork path. The
    /// class has no behaviour of its own.
    /// </summary>
    internal sealed class OnlineAlbumTrackSnapshot
    {
        public Track Track;
        public string Album = "";
        public string AlbumArtist = "";
        public string AlbumType = "";
        public string FirstReleaseDate = "";
        public int Year;
        public string ReleaseGroupId = "";
        public string ArtworkPath = "";
    }

    internal static class OnlineAlbumLookupService
    {
        /// <summary>
        /// The search cap also bounds the XML reader's character count in ParseSearchResults. The
        /// cover cap is shared by DownloadCover and TryValidateCover.
        /// </summary>
        private const int MaximumSearchResponseBytes = 2 * 1024 * 1024;
        private const int MaximumCoverBytes = 12 * 1024 * 1024;
        /// <summary>
        /// The lock and timestamp are shared by every caller in the process. MinValue means the
        /// first search never waits.
        /// </summary>
        private static readonly object MusicBrainzRateLock = new object();
        private static DateTime lastMusicBrainzRequestUtc = DateTime.MinValue;

        public static List<OnlineAlbumMatch> Search(string album, string artist, CancellationToken cancellationToken)
        {
            album = (album ?? "").Trim();
            artist = (artist ?? "").Trim();
            if (album.Length == 0)
            {
                throw new ArgumentException("Enter an album title to search.");
            }
            // The 256-character limit is checked before escaping, so the escaped query can be
            // longer.
            if (album.Length > 256 || artist.Length > 256)
            {
                throw new ArgumentException("Album and artist searches must be 256 characters or fewer.");
            }

            // For example, album Best Of with artist A/B gives releasegroup:"Best Of" AND
            // artist:"A\/B", and the whole query is then percent-encoded.
            string query = "releasegroup:\"" + EscapeLucene(album) + "\"";
            if (artist.Length > 0)
            {
                query += " AND artist:\"" + EscapeLucene(artist) + "\"";
            }
            string address = "https://musicbrainz.org/ws/2/release-group/?query="
                + Uri.EscapeDataString(query) + "&limit=10";
            // The turn is taken before the request opens, so failed searches also count toward the
            // one-second spacing.
            WaitForMusicBrainzTurn(cancellationToken);
            byte[] response;
            // OpenResponse returns HTTP error responses instead of throwing, so the status checks
            // happen here. Status 503 gets its own rate-limit message.
            using (HttpWebResponse web = OpenResponse(new Uri(address), cancellationToken, false))
            {
                if (web.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    throw new InvalidOperationException("MusicBrainz is busy or rate-limiting requests. Wait a moment and try again.");
                }
                if ((int)web.StatusCode < 200 || (int)web.StatusCode > 299)
                {
                    throw new InvalidOperationException("MusicBrainz returned HTTP " + (int)web.StatusCode + ". No library data was changed.");
                }
                // The body is read inside the using block so the response is closed once the bytes
                // are copied.
                response = ReadBounded(web.GetResponseStream(), MaximumSearchResponseBytes, cancellationToken);
            }
            return ParseSearchResults(response);
        }

        /// <summary>
        /// Cover downloads do not take a MusicBrainz turn; only Search waits.
        /// </summary>
        public static OnlineCoverResult DownloadCover(string releaseGroupId, int size, CancellationToken cancellationToken)
        {
            Guid parsed;
            // The identifier is parsed and then reformatted in "D" form, so only hex digits and
            // hyphens reach the URL path.
            if (!Guid.TryParse(releaseGroupId, out parsed))
            {
                throw new ArgumentException("The selected MusicBrainz release identifier is invalid.");
            }
            // Any size other than 250, 500 or 1200 throws before a request is made.
            switch (size)
            {
                case 250:
                case 500:
                case 1200:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("size");
            }

            string address = "https://coverartarchive.org/release-group/" + parsed.ToString("D") + "/front-" + size;
            // Passing true sets an image Accept header and lets redirects go to archive hosts.
            using (HttpWebResponse response = OpenResponse(new Uri(address), cancellationToken, true))
            {
                // A 404 means the release group has no cover. It is returned as a result, not
                // raised as an error.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return new OnlineCoverResult { NotFound = true };
                }
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    throw new InvalidOperationException("Cover Art Archive is temporarily limiting requests. Try again later.");
                }
                if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                {
                    throw new InvalidOperationException("Cover Art Archive returned HTTP " + (int)response.StatusCode + ". No library data was changed.");
                }

                // Parameters after the semicolon are dropped and case is ignored: "image/JPEG;
                // q=1" compares as image/jpeg.
                string declaredType = (response.ContentType ?? "").Split(';')[0].Trim();
                if (!string.Equals(declaredType, "image/jpeg", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(declaredType, "image/png", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The cover service did not return a JPEG or PNG image.");
                }
                byte[] bytes = ReadBounded(response.GetResponseStream(), MaximumCoverBytes, cancellationToken);
                string extension, error;
                int width, height;
                if (!TryValidateCover(bytes, out extension, out width, out height, out error))
                {
                    throw new InvalidDataException("The cover image was rejected: " + error);
                }
                // The declared type and the decoded format must agree. For example, an image/jpeg
                // header over PNG bytes is rejected.
                if ((string.Equals(declaredType, "image/jpeg", StringComparison.OrdinalIgnoreCase) && extension != ".jpg")
                    || (string.Equals(declaredType, "image/png", StringComparison.OrdinalIgnoreCase) && extension != ".png"))
                {
                    throw new InvalidDataException("The downloaded image type did not match its response header.");
                }
                return new OnlineCoverResult { Bytes = bytes, Extension = extension };
            }
        }

        /// <summary>
        /// All out values are reset first, and every failure is reported through error instead of
        /// an exception. Once the image opens, width and height hold its size even if a later check
        /// fails.
        /// </summary>
        public static bool TryValidateCover(byte[] bytes, out string extension, out int width, out int height, out string error)
        {
            extension = "";
            width = 0;
            height = 0;
            error = "";
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumCoverBytes)
            {
                error = "The image is empty or exceeds the 12 MiB limit.";
                return false;
            }
            try
            {
                // Opening the stream with image-data validation enabled makes malformed headers
                // throw here, and the catch below turns that into an error message.
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (Image image = Image.FromStream(stream, false, true))
                {
                    width = image.Width;
                    height = image.Height;
                    // The product is computed as long to avoid overflow. At the edge, 10000 × 5000
                    // = 50,000,000 passes and 10000 × 5001 fails.
                    long pixels = (long)width * height;
                    if (width < 1 || height < 1 || width > 10000 || height > 10000 || pixels > 50L * 1000L * 1000L)
                    {
                        error = "The image dimensions exceed Localfy's safe cover limits.";
                        return false;
                    }
                    // The format comes from the decoded data, not from the file name or the HTTP
                    // header.
                    if (image.RawFormat.Guid == ImageFormat.Jpeg.Guid)
                    {
                        extension = ".jpg";
                    }
                    else if (image.RawFormat.Guid == ImageFormat.Png.Guid)
                    {
                        extension = ".png";
                    }
                    else
                    {
                        error = "Only JPEG and PNG cover images are supported.";
                        return false;
                    }
                    // Force a complete decode rather than relying on metadata alone.
                    using (Bitmap decoded = new Bitmap(image))
                    {
                        // The full decode must produce the same size the header reported, or the
                        // image is rejected.
                        if (decoded.Width != width || decoded.Height != height)
                        {
                            error = "The image could not be decoded consistently.";
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // The innermost exception's message becomes the error text.
                error = ex.GetBaseException().Message;
                return false;
            }
        }

        /// <summary>
        /// Validates first, then returns an independent Bitmap copy. The copy stays usable after
        /// the stream is disposed, and the caller owns it.
        /// </summary>
        public static Image CreatePreview(byte[] bytes)
        {
            string extension, error;
            int width, height;
            if (!TryValidateCover(bytes, out extension, out width, out height, out error))
            {
                throw new InvalidDataException(error);
            }
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (Image validated = Image.FromStream(stream, false, true))
            {
                return new Bitmap(validated);
            }
        }

        /// <summary>
        /// The parser prohibits DTDs, uses no resolver and caps the character count at the response
        /// byte limit, so external entities are never fetched.
        /// </summary>
        private static List<OnlineAlbumMatch> ParseSearchResults(byte[] bytes)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumSearchResponseBytes,
                IgnoreComments = true,
                IgnoreWhitespace = true
            };
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                document.Load(reader);
            }
            XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("mb", "http://musicbrainz.org/ns/mmd-2.0#");
            // Elements are matched only in the MusicBrainz namespace through the mb prefix. Nodes
            // in other namespaces are ignored.
            XmlNodeList nodes = document.SelectNodes("/mb:metadata/mb:release-group-list/mb:release-group", namespaces);
            List<OnlineAlbumMatch> results = new List<OnlineAlbumMatch>();
            // Identifiers are normalised to "D" form before this case-insensitive set sees them,
            // so the same GUID in different casing counts once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in nodes)
            {
                XmlAttribute idAttribute = node.Attributes == null ? null : node.Attributes["id"];
                Guid releaseGroupId;
                // Nodes without a parseable GUID id are skipped.
                if (idAttribute == null || !Guid.TryParse(idAttribute.Value, out releaseGroupId))
                {
                    continue;
                }
                string title = ChildText(node, "title", namespaces);
                if (string.IsNullOrWhiteSpace(title) || title.Length > 512)
                {
                    continue;
                }
                string date = ChildText(node, "first-release-date", namespaces);
                // A full date such as "1997-05-21" is exactly 10 characters; anything longer is
                // discarded.
                if (date.Length > 10)
                {
                    date = "";
                }
                int year = ParseReleaseYear(date);
                string artist = ParseArtistCredit(node.SelectSingleNode("mb:artist-credit", namespaces), namespaces);
                if (artist.Length > 512)
                {
                    artist = "";
                }
                // Oversized artist and type text is blanked instead of dropping the whole match.
                string type = ChildText(node, "primary-type", namespaces);
                if (type.Length > 64)
                {
                    type = "";
                }
                OnlineAlbumMatch match = new OnlineAlbumMatch
                {
                    ReleaseGroupId = releaseGroupId.ToString("D"),
                    Title = title.Trim(),
                    Artist = artist,
                    FirstReleaseDate = date,
                    FirstReleaseYear = year,
                    PrimaryType = type
                };
                // A repeated identifier is skipped, and the first occurrence wins.
                if (!seen.Add(match.ReleaseGroupId))
                {
                    continue;
                }
                results.Add(match);
                // At most 10 results are kept, the same as the request's limit.
                if (results.Count >= 10)
                {
                    break;
                }
            }
            return results;
        }

        /// <summary>
        /// Builds the credited artist text from the name-credit elements in order. Each name is
        /// followed by its join phrase: "A" with " &amp; " and then "B" gives "A &amp; B". A blank
        /// credited name falls back to the artist's own name. Credits with no name at all add
        /// nothing, and the final Trim removes a trailing phrase's spaces.
        /// </summary>
        private static string ParseArtistCredit(XmlNode credit, XmlNamespaceManager namespaces)
        {
            if (credit == null)
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            foreach (XmlNode nameCredit in credit.SelectNodes("mb:name-credit", namespaces))
            {
                string name = ChildText(nameCredit, "name", namespaces);
                if (string.IsNullOrWhiteSpace(name))
                {
                    XmlNode artistName = nameCredit.SelectSingleNode("mb:artist/mb:name", namespaces);
                    name = artistName == null ? "" : artistName.InnerText;
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    builder.Append(name);
                    XmlAttribute joinPhrase = nameCredit.Attributes == null ? null : nameCredit.Attributes["joinphrase"];
                    if (joinPhrase != null)
                    {
                        builder.Append(joinPhrase.Value);
                    }
                }
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// A missing parent or child yields an empty string, never null.
        /// </summary>
        private static string ChildText(XmlNode parent, string path, XmlNamespaceManager namespaces)
        {
            XmlNode node = parent == null ? null : parent.SelectSingleNode("mb:" + path, namespaces);
            return node == null ? "" : node.InnerText;
        }

        /// <summary>
        /// Reads the first four characters as the year: "1997-05-21" gives 1997, while "97" and
        /// "abcd" give 0.
        /// </summary>
        private static int ParseReleaseYear(string date)
        {
            if (string.IsNullOrWhiteSpace(date) || date.Length < 4)
            {
                return 0;
            }
            int year;
            return int.TryParse(date.Substring(0, 4), out year) && year >= 1000 && year <= 9999
                ? year
                : 0;
        }

        /// <summary>
        /// Puts a backslash before each Lucene special character: "Live?" becomes "Live\?" and
        /// "AC|DC" becomes "AC\|DC".
        /// </summary>
        private static string EscapeLucene(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char character in value)
            {
                if ("+-&|!(){}[]^\"~*?:\\/".IndexOf(character) >= 0)
                {
                    escaped.Append('\\');
                }
                escaped.Append(character);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Computes how much of the one-second gap since the last request remains. It sleeps in
        /// slices of at most 100 ms so cancellation is noticed. For example, a request 300 ms ago
        /// leaves 700 ms, slept as seven slices. The lock is held while sleeping, so concurrent
        /// callers queue. The new timestamp is recorded before the caller sends its request.
        /// </summary>
        private static void WaitForMusicBrainzTurn(CancellationToken cancellationToken)
        {
            lock (MusicBrainzRateLock)
            {
                TimeSpan wait = TimeSpan.FromSeconds(1.0) - (DateTime.UtcNow - lastMusicBrainzRequestUtc);
                while (wait > TimeSpan.Zero)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    int slice = (int)Math.Min(100, Math.Max(1, wait.TotalMilliseconds));
                    Thread.Sleep(slice);
                    wait = TimeSpan.FromSeconds(1.0) - (DateTime.UtcNow - lastMusicBrainzRequestUtc);
                }
                cancellationToken.ThrowIfCancellationRequested();
                lastMusicBrainzRequestUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Makes up to five attempts: the original address plus four redirects. It returns the
        /// first response that is not 3xx, whatever its status, and the caller must dispose it.
        /// </summary>
        private static HttpWebResponse OpenResponse(Uri address, CancellationToken cancellationToken, bool allowArchiveRedirects)
        {
            Uri current = address;
            for (int redirect = 0; redirect <= 4; redirect++)
            {
                ValidateRemoteUri(current, allowArchiveRedirects);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                request.Method = "GET";
                request.Accept = allowArchiveRedirects ? "image/jpeg,image/png" : "application/xml";
                request.UserAgent = "Localfy/1.0.6 (support@mail.example)";
                request.Timeout = 10000;
                request.ReadWriteTimeout = 10000;
                // Automatic redirects are off so every hop passes through ValidateRemoteUri before
                // it is requested.
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;
                request.PreAuthenticate = false;
                request.UseDefaultCredentials = false;
                HttpWebResponse response = null;
                try
                {
                    // Cancelling aborts the in-flight request. The registration is disposed in the
                    // finally block so a later cancel cannot abort anything.
                    CancellationTokenRegistration registration = cancellationToken.Register(delegate
                    {
                        try { request.Abort(); } catch { }
                    });
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        // Cancellation is checked first so an aborted request surfaces as
                        // cancellation, not as a connection error. A WebException that carries a
                        // response, such as 404 or 503, is then treated as a normal response.
                        cancellationToken.ThrowIfCancellationRequested();
                        response = ex.Response as HttpWebResponse;
                        if (response == null)
                        {
                            throw new InvalidOperationException("The online album service could not be reached. Check the connection and try again.", ex);
                        }
                    }
                    finally
                    {
                        registration.Dispose();
                    }
                    int statusCode = (int)response.StatusCode;
                    // A relative Location header is resolved against the current address. A
                    // missing header, or a redirect on the last allowed attempt, throws.
                    if (statusCode >= 300 && statusCode <= 399)
                    {
                        string location = response.Headers[HttpResponseHeader.Location];
                        response.Close();
                        response = null;
                        if (string.IsNullOrWhiteSpace(location) || redirect == 4)
                        {
                            throw new InvalidOperationException("The online artwork service returned an unsafe or excessive redirect.");
                        }
                        Uri next = new Uri(current, location);
                        // Only HTTP redirects to archive hosts during cover downloads are upgraded
                        // to HTTPS. Any other HTTP target stays as it is and is then rejected by
                        // ValidateRemoteUri.
                        if (next.Scheme == Uri.UriSchemeHttp)
                        {
                            // Only read-only artwork redirects may be normalised,
                            // and only when the target is a known archive host.
                            // MusicBrainz searches always require HTTPS.
                            if (allowArchiveRedirects && IsArchiveHost(next.Host))
                            {
                                next = new UriBuilder(next) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
                            }
                        }
                        ValidateRemoteUri(next, allowArchiveRedirects);
                        current = next;
                        continue;
                    }
                    return response;
                }
                catch
                {
                    // Any response still held is closed before rethrowing, so no connection is
                    // left open.
                    if (response != null)
                    {
                        response.Close();
                    }
                    throw;
                }
            }
            throw new InvalidOperationException("The online service returned too many redirects.");
        }

        /// <summary>
        /// Requires HTTPS and no user info. Also requires either musicbrainz.org, or, in archive
        /// mode, coverartarchive.org or an archive.org host. A trailing dot is trimmed, so
        /// "musicbrainz.org." matches. Archive mode still allows musicbrainz.org.
        /// </summary>
        private static void ValidateRemoteUri(Uri address, bool allowArchiveRedirects)
        {
            if (address == null || address.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(address.UserInfo))
            {
                throw new InvalidOperationException("Localfy blocked an unsafe online-service address.");
            }
            string host = address.Host.TrimEnd('.');
            bool isMusicBrainz = string.Equals(host, "musicbrainz.org", StringComparison.OrdinalIgnoreCase);
            bool isCoverArtArchive = string.Equals(host, "coverartarchive.org", StringComparison.OrdinalIgnoreCase);
            if (!isMusicBrainz && !(allowArchiveRedirects && (isCoverArtArchive || IsArchiveHost(host))))
            {
                throw new InvalidOperationException("Localfy blocked a redirect outside the approved album-information hosts.");
            }
        }

        /// <summary>
        /// The host must equal archive.org or end in ".archive.org". The leading dot means
        /// "notarchive.org" is rejected.
        /// </summary>
        private static bool IsArchiveHost(string host)
        {
            return string.Equals(host, "archive.org", StringComparison.OrdinalIgnoreCase)
                || (host ?? "").EndsWith(".archive.org", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the stream in 80 KiB reads. The size is checked before each write, so the output
        /// never exceeds the maximum. An empty body returns an empty array. Cancellation is checked
        /// only between reads, so a read already blocking is not interrupted here.
        /// </summary>
        private static byte[] ReadBounded(Stream input, int maximumBytes, CancellationToken cancellationToken)
        {
            if (input == null)
            {
                throw new InvalidDataException("The online service returned an empty response.");
            }
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (output.Length + read > maximumBytes)
                    {
                        throw new InvalidDataException("The online response exceeds Localfy's size limit.");
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }
}
