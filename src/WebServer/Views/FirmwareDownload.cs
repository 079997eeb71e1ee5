/*
 * Receives firmware uploads as multipart/form-data POST bodies, either whole in one request or as
 * ordered chunks, and writes or appends each part to a file under the download folder. GenerateRaw
 * checks the headers with the three nested parsers and extracts the single multipart element. It
 * then writes or appends the element's bytes and replies with a JSON array holding the file name
 * and its size on disk. A request without Content-Disposition is treated as a complete one-part
 * upload, while chunked requests must carry both Content-Disposition and Content-Range. Starting
 * an upload clears the download location and resets the shared firmware change message, and the
 * final chunk asks FirmwareUpdaterManager for a device update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Website.Views.Json;
using FileInfo = Solrovia.Peripheral.Website.Views.Json.FileInfo;
namespace Solrovia.Peripheral.WebServer.Views
{
    public partial class FirmwareDownload : StrongTypedViewBase
    {
        #region Private

        private partial class ContentTypeParser
        {
            /// <summary>
            /// Set only when the media type equals multipart/form-data, ignoring case. Parse can
            /// still return true while this is false, so GenerateRaw checks the flag separately.
            /// </summary>
            private bool multipartFormData;
            private string boundary;

            public bool MultipartFormData
            {
                get { return multipartFormData; }
            }
            public string Boundary
            {
                get { return boundary; }
            }

            public bool Parse(string value)
            {
                // Exactly one parameter may follow the media type. "multipart/form-data;
                // boundary=XyZ" splits into two parts and passes, while an added charset parameter
                // makes three parts and fails.
                string[] lines = value.Split(';');
                if (lines.Length != 2)
                {
                    return false;
                }

                // first line
                if (lines[0].Trim().ToLower() == "multipart/form-data")
                {
                    multipartFormData = true;
                }

                // second line
                string[] second = lines[1].Split('=');
                // A boundary value that itself contains '=' splits into more than two pieces and
                // is rejected.
                if(second.Length != 2)
                    return false;

                if(second[0].Trim().ToLower() != "boundary")
                    return false;
                
                // Quotes are kept as given here, unlike the filename in ContentDispositionParser.
                boundary = second[1].Trim();

                return true;
            }

            public ContentTypeParser()
            {
                this.boundary = string.Empty;
            }
        }

        private partial class ContentDispositionParser
        {
            private bool attachment;
            private string filename;

            public bool Attachment
            {
                get { return attachment; }
            }
            public string Filename
            {
                get { return filename; }
            }

            public bool Parse(string value)
            {
                // Same shape as the Content-Type check. "attachment; filename=\"fw.bin\"" gives
                // Attachment true and Filename fw.bin once the quotes are stripped and the value
                // is trimmed, and any further parameter makes Parse fail.
                string[] lines = value.Split(';');
                if (lines.Length != 2)
                {
                    return false;
                }

                // first line
                if (lines[0].Trim().ToLower() == "attachment")
                {
                    // Parse also succeeds for other disposition types and leaves this false, but
                    // the chunked upload path requires it to be true.
                    attachment = true;
                }

                // second line
                string[] second = lines[1].Split('=');
                if (second.Length != 2)
                    return false;

                if (second[0].Trim().ToLower() != "filename")
                    return false;

                filename = second[1].Replace("\"","").Trim();
                
                return true;
            }

            public ContentDispositionParser()
            {
                this.filename = string.Empty;
            }
        }

        private partial class ContentRangeParser
        {
            private int chunkStart;
            private int chunkEnd;
            private int totalSize;

            public int ChunkStart
            {
                get { return chunkStart; }
            }
            public int ChunkEnd
            {
                get { return chunkEnd; }
            }
            public int TotalSize
            {
                get { return totalSize; }
            }
            public bool Parse(string value)
            {
                // Expects "bytes start-end/total". For example, "bytes 1000-1999/2000" gives
                // ChunkStart 1000, ChunkEnd 1999 and TotalSize 2000. The prefix check ignores case
                // but needs exactly one space after "bytes".
                if (!value.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                string bytesDescription = value.Substring("bytes ".Length);

                string[] ranges = bytesDescription.Split('/');
                if (ranges.Length != 2)
                {
                    return false;
                }

                // total size
                if (!ParseAssistant.TryParse(ranges[1], out this.totalSize))
                {
                    return false;
                }

                // chunk start/end
                string[] chunkRanges = ranges[0].Split('-');
                if (chunkRanges.Length != 2)
                {
                    return false;
                }

                if (!ParseAssistant.TryParse(chunkRanges[0], out this.chunkStart))
                {
                    return false;
                }
                if (!ParseAssistant.TryParse(chunkRanges[1], out this.chunkEnd))
                {
                    return false;
                }

                
                return true;
            }
        }

        /// <summary>
        /// The trailing separator added to the root stops a sibling folder such as
        /// "\RestrictedRegion\Download2" from matching by prefix. A name like "..\x" resolves
        /// outside the root and returns false. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        public FirmwareDownload(
            string viewName,
            HttpServerMethod requestMethod,
            string requestUrl,
            byte[] postBody,
            HttpHeader[] requestHeaders,
            RequestParameter[] requestGet,
            RequestParameter[] requestPost,
            ref SessionData session)
            : base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            base.CustomResponseBody = true;
        }

        #region Overrides of StrongTypedViewBase

        public override string Generate(
            ref int statusCode,
            ref HttpHeader[] responseAdditionalHeaders,
            ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        public override byte[] GenerateRaw(
            ref int statusCode,
            ref HttpHeader[] responseAdditionalHeaders,
            ref List<string> additionalHeads)
        {
            try
            {
                // Whether Content-Disposition is present decides the mode. Without it the body is
                // a single complete upload; with it the body is one chunk of a ranged upload,
                // which then also needs a parsable Content-Range.
                string contentDisposition = HttpHeader.Get(ref requestHeaders, "Content-Disposition");

                bool isFirstChunk = false;
                ContentDispositionParser contentDispositionParser = null;
                ContentRangeParser rangeParser = null;

                if (string.IsNullOrEmpty(contentDisposition))
                {
                    isFirstChunk = true;
                }
                else
                {
                    contentDispositionParser = new ContentDispositionParser();
                    if (!contentDispositionParser.Parse(contentDisposition))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }
                    string contentRange = HttpHeader.Get(ref requestHeaders, "Content-Range");
                    if (string.IsNullOrEmpty(contentRange))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }
                    rangeParser = new ContentRangeParser();
                    if (!rangeParser.Parse(contentRange))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }
                }

                // Content-Type is required in both modes because its boundary is what splits the
                // multipart body.
                string contentType = HttpHeader.Get(ref requestHeaders, "Content-Type");
                if (string.IsNullOrEmpty(contentType))
                {
                    statusCode = 400;
                    return new byte[0];
                }

                ContentTypeParser contentTypeParser = new ContentTypeParser();
                if (!contentTypeParser.Parse(contentType))
                {
                    statusCode = 400;
                    return new byte[0];
                }

                byte[] fileAsBytes = null;
                bool isFinalChunk = false;
                string filename = string.Empty;

                if (contentTypeParser.MultipartFormData)
                {
                    if (isFirstChunk)
                    {
                        // Exactly one multipart element is accepted; zero elements, several
                        // elements or a null result give 400.
                        MultipartContentElement[] elements = HttpMultipartContentParser.Parse(postBody, contentTypeParser.Boundary);
                        if (elements != null && elements.Length == 1)
                        {
                            // The stored name comes from the multipart element, not from the
                            // Content-Disposition header. It is URL-decoded here, once.
                            filename = HttpUtility.UrlDecode(elements[0].FileName);

                            // A one-request upload always starts fresh: earlier files are cleaned
                            // up and the message read by FirmwareChangeStatus is emptied before
                            // anything is written.
                            FirmwareUpdaterManager.CleanupDownloadLocation();

                            // reset firmware message status
                            FirmwareUpdaterManager.PostFirmwareChangeMessage = string.Empty;

                            fileAsBytes = elements[0].GetAsByteArray();
                            isFinalChunk = true; // small files could fit in 1 part
                        }
                        else
                        {
                            statusCode = 400;
                            return new byte[0];
                        }
                    }
                    else if (!isFirstChunk && rangeParser != null && 
                        contentDispositionParser != null && 
                        !string.IsNullOrEmpty(contentDispositionParser.Filename) &&
                        contentDispositionParser.Attachment &&
                        contentDispositionParser.Filename.Length > 0)
                    {
                        MultipartContentElement[] elements = HttpMultipartContentParser.Parse(postBody, contentTypeParser.Boundary);

                        if (elements != null && elements.Length == 1)
                        {
                            filename = HttpUtility.UrlDecode(elements[0].FileName);

                            // dodgy but should work
                            if (rangeParser.ChunkStart == 0)
                            {
                                FirmwareUpdaterManager.CleanupDownloadLocation();

                                // reset firmware message status
                                FirmwareUpdaterManager.PostFirmwareChangeMessage = string.Empty;
                            }

                            fileAsBytes = elements[0].GetAsByteArray();

                            // With "bytes 1000-1999/2000", 1999 + 1 equals 2000, so that chunk is
                            // final. Any earlier chunk leaves isFinalChunk false, and no device
                            // update is requested for it.
                            if (rangeParser.ChunkEnd + 1 == rangeParser.TotalSize)
                            {
                                isFinalChunk = true;
                            }
                        }
                        else
                        {
                            statusCode = 400;
                            return new byte[0];
                        }
                    }
                    else
                    {
                        statusCode = 400;
                        return new byte[0];
                    }
                }
                else
                {
                    // A Content-Type that parsed but is not multipart/form-data is rejected here.
                    statusCode = 400;
                    return new byte[0];
                }
                
                // An empty file name or an empty element body gives 400, and nothing is written.
                if(!string.IsNullOrEmpty(filename) && fileAsBytes != null && fileAsBytes.Length > 0)
                {
                    int fileSize = 0;

                    // if it is a file, write it to a file!
                    string downloadFolder = "\\RestrictedRegion\\Download";
                    // The decoded element name is joined to the fixed folder, and the result must
                    // still resolve inside that folder or the request gets 400.
                    string writeFilename = System.IO.Path.Combine(downloadFolder, filename);
                    if (!IsInsideFolder(downloadFolder, writeFilename))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }
                    // The first write creates the file and every later write appends to it, so the
                    // file grows chunk by chunk in arrival order.
                    if (!File.Exists(writeFilename))
                    {
                        using (FileStream file = File.Open(writeFilename, FileMode.Create))
                        {
                            file.Write(fileAsBytes, 0, fileAsBytes.Length);
                        }
                    }
                    else
                    {
                        using (FileStream file = File.Open(writeFilename, FileMode.Append))
                        {
                            file.Write(fileAsBytes, 0, fileAsBytes.Length);
                        }
                    }

                    // The size reported is that of the whole file on disk after this write, not
                    // the length of this chunk.
                    fileSize = (int)new System.IO.FileInfo(writeFilename).Length;

                    //we have to restart the device now
                    if (isFinalChunk)
                    {
                        // Requested only once the final chunk's bytes have been written and the
                        // stream closed.
                        FirmwareUpdaterManager.RequestDeviceUpdate();
                    }

                    HttpHeader.Set(ref responseAdditionalHeaders, "Content-Type", MimeTypesHelper.GetContentType(".json"));

                    statusCode = 200;
                    
                    // The reply is a one-entry JSON array with the name and on-disk size, encoded
                    // as ASCII.
                    FileInfo[] fileInfos = new FileInfo[1];
                    fileInfos[0] = new FileInfo
                                 {
                                     name=filename,
                                     size= fileSize
                                 };
                    return Encoding.ASCII.GetBytes(CodeBetter.Json.Converter.Serialize(fileInfos));
                }
                else
                {
                    statusCode = 400;
                    return new byte[0];
                }
                
            }
            catch(Exception ex)
            {
                // Any exception, including a file I/O error, is logged with its message and
                // answered with 500 and an empty body. Bytes already appended stay on disk.
                Logger.LogErrorMessage(LoggerClassPrefixes.Website, () => string.Format("WEB: Firmware upload failed. {0}", ex.Message));
                statusCode = 500;
                return new byte[0];
            }
        }

        #endregion
    }
}
