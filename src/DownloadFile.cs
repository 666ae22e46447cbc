/*
 * Downloads one server-side file into the user's Downloads folder in chunks, and resumes from a
 * partial temporary file. Process loops over three cases. If the final file exists, it fires the
 * completion callback and stops. Otherwise it fetches the next chunk through DownloadChunk,
 * appends the decoded bytes to the temporary file and reports the running total. Once the
 * temporary file reaches the expected size, it is renamed to the final name. A failed request or a
 * non-ok reply ends the loop without any callback.
 */
using System;
using System.Linq;

using System.IO;
using Syroot.Windows.IO;
using RestSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace TelnoVo
{
    /// <summary>
    /// Told the bytes of the file downloaded so far.
    /// </summary>
    delegate void DownloadFileProgressCallback(ulong downloaded);

    /// <summary>
    /// Told once the final file is in place.
    /// </summary>
    delegate void DownloadFileCompleteCallback();

    class DownloadFile
    {
        private string baseUrl;
        private string token;
        private int id;
        private string filename;
        private ulong filesize;
        private string downloadDir;
        private DownloadFileProgressCallback progressCallback;
        private DownloadFileCompleteCallback completeCallback;

        public DownloadFile(string BaseUrl, string Token, int Id, string Filename, ulong Filesize,
                            DownloadFileProgressCallback progressCallbackDelegate,
                            DownloadFileCompleteCallback completeCallbackDelegate)
        {
            baseUrl = BaseUrl;
            token = Token;
            id = Id;
            filename = Filename;
            filesize = Filesize;

            progressCallback = progressCallbackDelegate;
            completeCallback = completeCallbackDelegate;

            downloadDir = KnownFolders.Downloads.Path;
        }

        public void Process()
        {
            string fn = Path.Combine(downloadDir, filename);
            // Rejects names that resolve outside the Downloads folder, such as ones with ..
            // segments or rooted paths, which Path.Combine returns unchanged; nothing is fetched
            // or reported then.
            if (!IsInsideDownloadDir(fn))
                return;
            // Partial data lives in this side file, so a later call resumes from its current
            // length instead of starting over.
            string tmpFn = fn + ".!nu";
            ulong chunkSize = CalculateChunksize(filesize);

            while (true)
            {
                if (File.Exists(fn))
                {
                    if(completeCallback != null)
                        completeCallback();
                    break;
                }
                else if (File.Exists(tmpFn))
                {
                    FileInfo fi = new FileInfo(tmpFn);

                    ulong currentSize = (ulong)fi.Length;
                    // At or past the expected size, the temp file is promoted; the next pass sees
                    // the final file and signals completion.
                    if(currentSize >= filesize)
                    {
                        File.Move(tmpFn, fn);
                        continue;
                    }

                    byte[] chunk = null;
                    // Returning here leaves the partial file in place for a later resume.
                    if (!DownloadChunk(currentSize, chunkSize, ref chunk))
                        break;

                    using (var stream = new FileStream(tmpFn, FileMode.Append, FileAccess.Write, FileShare.None))
                    using (var chunkWriter = new BinaryWriter(stream))
                    {
                        chunkWriter.Write(chunk);

                        if (progressCallback != null)
                            progressCallback(currentSize + (ulong)chunk.Length);

                        continue;
                    }
                }
                else
                {
                    byte[] chunk = null;
                    // With no partial file yet, the download starts at offset zero and creates the
                    // temp file.
                    if (!DownloadChunk(0, chunkSize, ref chunk))
                        break;

                    using (var stream = new FileStream(tmpFn, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var chunkWriter = new BinaryWriter(stream))
                    {
                        chunkWriter.Write(chunk);

                        if (progressCallback != null)
                            progressCallback((ulong)chunk.Length);

                        continue;
                    }
                }
            }
        }

        private bool DownloadChunk(ulong startPos, ulong chunkSize, ref byte[] chunk)
        {
            bool returnVal = true;
            var client = new RestClient(baseUrl + "/downloads.php");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddParameter("Mode", "DownloadFileChunk");
            request.AddParameter("Id", id);
            request.AddParameter("StartPos", startPos);
            request.AddParameter("ChunkSize", chunkSize);
            // The session token travels as a cookie, while the file id, offset and length go as
            // POST parameters.
            request.AddCookie("Token", token);
            var res = client.Execute(request);

            // Data is only produced for an HTTP success whose JSON State is "ok"; otherwise chunk
            // stays null and false is returned.
            if (res.IsSuccessful)
            {
                DownloadFileChunk cObj = JsonConvert.DeserializeObject<DownloadFileChunk>(res.Content);
                if (cObj.State == "ok")
                {
                    chunk = Convert.FromBase64String(cObj.Chunk);
                }
                else
                {
                    returnVal = false;
                }
            }
            else
            {
                returnVal = false;
            }

            return returnVal;
        }

        private bool IsInsideDownloadDir(string path)
        {
            // The trailing separator stops a sibling such as Downloads2 from matching by prefix;
            // the comparison ignores case.
            string baseDir = Path.GetFullPath(downloadDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private ulong CalculateChunksize(ulong filesize)
        {
            // Grows by fours while the file needs more than 100 chunks, capped at 4 MiB; e.g.
            // 1,000,000 bytes: 409,600 < 1,000,000 gives 16384, then 1,638,400 suffices.
            ulong chunkSize = 4096;
            while (filesize > (chunkSize * 100))
            {
                chunkSize *= 4;
                if (chunkSize >= (1024 * 1024 * 4))
                    break;
            }
            return chunkSize;
        }

        /// <summary>
        /// Shape of the JSON reply: Chunk holds base64-encoded bytes, and Message is not read here.
        /// </summary>
        private class DownloadFileChunk
        {
            public string State { get; set; }
            public string Message { get; set; }
            public string Chunk { get; set; }
        }
    }
}
