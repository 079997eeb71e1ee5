using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.WebServer;
using CodeBetter.Json;
using System.IO;
using Solrovia.Peripheral.Website.Views.Json;

namespace Solrovia.Peripheral.WebServer.Views
{
    /// <summary>
    /// Represents a page that receives firmware file uploads and returns the stored file info in json format.  
    /// </summary>
    public class FirmwareDownload : StrongTypedViewBase
    {
        #region Private Class

        private class ContentTypeParser
        {
            private bool multipartFormData;
            private string boundary;

            public ContentTypeParser()
            {
                boundary = string.Empty;
            }

            public bool MultipartFormData
            {
                get
                {
                    return multipartFormData;
                }
            }

            public string Boundary
            {
                get
                {
                    return boundary;
                }
            }

            public bool Parse(string value)
            {
                string[] content = value.Split(new char[] {';'});

                if (content.Length != 2)
                {
                    return false;
                }

                // Set content type
                if (content[0].Trim().ToLower() == "multipart/form-data")
                {
                    multipartFormData = true;
                }

                // Parse boundary
                string[] boundaryContent = content[1].Split(new char[] { '=' });

                if (boundaryContent.Length != 2)
                {
                    return false;
                }

                if (boundaryContent[0].Trim().ToLower() != "boundary")
                {
                    return false;
                }

                boundary = boundaryContent[1].Trim();

                return true;
            }
        }

        private class ContentDispositionParser
        {
            private bool attachment;
            private string filename;

            public ContentDispositionParser()
            {
                filename = string.Empty;
            }

            public bool Attachment
            {
                get
                {
                    return attachment;
                }
            }

            public string Filename
            {
                get
                {
                    return filename;
                }
            }
            
            public bool Parse(string value)
            {

                string[] content = value.Split(new char[]{';'});

                if (content.Length != 2)
                {
                    return false;
                }

                // Set disposition type
                if (content[0].Trim().ToLower() == "attachment")
                {
                    attachment = true;
                }

                // Parse filename
                string[] boundaryContent = content[1].Split(new char[] { '=' });

                if (boundaryContent.Length != 2)
                {
                    return false;
                }

                if (boundaryContent[0].Trim().ToLower() != "filename")
                {
                    return false;
                }

                filename = boundaryContent[1].Replace("\"", "").Trim();

                return true;
            }
        }

        private class ContentRangeParser
        {
            private int chunkStart;
            private int chunkEnd;
            private int totalSize;

            public int ChunkStart
            {
                get
                {
                    return chunkStart;
                }
            }

            public int ChunkEnd
            {
                get
                {
                    return chunkEnd;
                }
            }

            public int TotalSize
            {
                get
                {
                    return totalSize;
                }
            }

            public bool Parse(string value)
            {
                if (!value.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var prefixLength = ("bytes ").Length;

                string newValue = value.Substring(prefixLength);

                string[] content = newValue.Split(new char[]{'/'});

                if (content.Length != 2)
                {
                    return false;
                }

                if (!ParseAssistant.TryParse(content[1], out totalSize))
                {
                    return false;
                }

                string[] rangeContent = content[0].Split(new char[] { '-' });

                if (rangeContent.Length != 2)
                {
                    return false;
                }

                if (!ParseAssistant.TryParse(rangeContent[0], out chunkStart))
                {
                    return false;
                }

                if (!ParseAssistant.TryParse(rangeContent[1], out chunkEnd))
                {
                    return false;
                }

                return true;
            }
        }

        #endregion

        public FirmwareDownload(string viewName, HttpServerMethod requestMethod, string requestUrl, byte[] postBody, HttpHeader[] requestHeaders, RequestParameter[] requestGet, RequestParameter[] requestPost, ref SessionData session) :
            base(viewName, requestMethod, requestUrl, postBody, requestHeaders, requestGet, requestPost, ref session)
        {
            base.CustomResponseBody = true;
        }

        /// <summary>
        /// Not used, the response is produced by GenerateRaw.
        /// </summary>
        public override string Generate(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            return string.Empty;
        }

        /// <summary>
        /// Stores the uploaded file content and generates the JSON output.
        /// </summary>
        public override byte[] GenerateRaw(ref int statusCode, ref HttpHeader[] responseAdditionalHeaders, ref List<string> additionalHeads)
        {
            try
            {
                // Check if this is the first page or is an expensive post request
                bool firstPage = false;
                ContentDispositionParser contentDispParser = null;
                ContentRangeParser contentRangeParser = null;

                var contentDisp = HttpHeader.Get(
                            ref requestHeaders,
                            "Content-Disposition");

                if (string.IsNullOrEmpty(contentDisp))
                {
                    firstPage = true;
                }
                else
                {
                    contentDispParser = new ContentDispositionParser();

                    if (!contentDispParser.Parse(contentDisp))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }

                    var contentRange = HttpHeader.Get(
                                ref requestHeaders,
                                "Content-Range");

                    if (string.IsNullOrEmpty(contentRange))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }

                    contentRangeParser = new ContentRangeParser();

                    if (!contentRangeParser.Parse(contentRange))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }
                }

                var contentType = HttpHeader.Get(
                        ref requestHeaders,
                        "Content-Type");

                if (string.IsNullOrEmpty(contentType))
                {
                    statusCode = 400;
                    return new byte[0];
                }

                ContentTypeParser contentParser = new ContentTypeParser();

                if (!contentParser.Parse(contentType))
                {
                    statusCode = 400;
                    return new byte[0];
                }

                byte[] bytesToWrite = null;
                bool uploadCompleted = false;
                string filename = string.Empty;

                if (contentParser.MultipartFormData)
                {
                    if (firstPage)
                    {
                        var multipartContentElements = HttpMultipartContentParser.Parse(this.postBody, contentParser.Boundary);

                        if (multipartContentElements != null && multipartContentElements.Length == 1)
                        {

                            filename = HttpUtility.UrlDecode(multipartContentElements[0].FileName);

                            FirmwareUpdaterManager.CleanupDownloadLocation();

                            FirmwareUpdaterManager.PostFirmwareChangeMessage = string.Empty; // Cleanup status message

                            bytesToWrite = multipartContentElements[0].GetAsByteArray();

                            uploadCompleted = true;

                        }
                        else
                        {
                            statusCode = 400;
                            return new byte[0];
                        }
                    }
                    else
                    {

                        if (!firstPage
                            && contentRangeParser != null
                            && contentDispParser != null
                            && !string.IsNullOrEmpty(contentDispParser.Filename)
                            && contentDispParser.Attachment
                            && contentDispParser.Filename.Length > 0)
                        {
                            var multipartContentElements = HttpMultipartContentParser.Parse(this.postBody, contentParser.Boundary);

                            if (multipartContentElements != null && multipartContentElements.Length == 1)
                            {
                                filename = HttpUtility.UrlDecode(multipartContentElements[0].FileName);

                                if (contentRangeParser.ChunkStart == 0)
                                {
                                    FirmwareUpdaterManager.CleanupDownloadLocation();
                                    FirmwareUpdaterManager.PostFirmwareChangeMessage = string.Empty; // Cleanup status message
                                }

                                bytesToWrite = multipartContentElements[0].GetAsByteArray();

                                if ((contentRangeParser.ChunkEnd + 1) == contentRangeParser.TotalSize)
                                {
                                    uploadCompleted = true;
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
                }
                else
                {
                    statusCode = 400;
                    return new byte[0];
                }

                // Write content to file
                if (!string.IsNullOrEmpty(filename) && bytesToWrite != null && bytesToWrite.Length > 0)
                {
                    var size = 0;

                    string storedFileName = HttpUtility.UrlDecode(filename);

                    if (!IsPlainFileName(storedFileName))
                    {
                        statusCode = 400;
                        return new byte[0];
                    }

                    string fullFileNameWithPath = Path.Combine("\\RestrictedRegion\\Download", storedFileName);

                    if (!File.Exists(fullFileNameWithPath))
                    {
                        var output = File.Open(fullFileNameWithPath, FileMode.Create);
                        output.Write(bytesToWrite, 0, bytesToWrite.Length);
                        output.Close();
                    }
                    else
                    {
                        var output = File.Open(fullFileNameWithPath, FileMode.Append); 
                        output.Write(bytesToWrite, 0, bytesToWrite.Length);
                        output.Close();
                    }

                    size = (int)new System.IO.FileInfo(fullFileNameWithPath).Length;

                    // Save request to upload and flash software 
                    if (uploadCompleted)
                    {
                        FirmwareUpdaterManager.RequestDeviceUpdate();       
                    }

                    HttpHeader.Set(
                                    ref responseAdditionalHeaders,
                                    "Content-Type",
                                    MimeTypesHelper.GetContentType(".json"));

                    statusCode = 200;

                    Solrovia.Peripheral.Website.Views.Json.FileInfo[] jsonFileInfo =  {new Solrovia.Peripheral.Website.Views.Json.FileInfo{name=filename, size=size}};
                    return Encoding.ASCII.GetBytes(Converter.Serialize(jsonFileInfo));
                }
                else
                {
                    statusCode = 400;
                    return new byte[0];
                }

            }
            catch (Exception)
            {
                statusCode = 400;
                return new byte[0];
            }
        }

        private static bool IsPlainFileName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return false;
            }

            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.IndexOf('/') >= 0
                || name.IndexOf('\\') >= 0
                || name.IndexOf(':') >= 0)
            {
                return false;
            }

            return Path.GetFileName(name) == name;
        }

    }

}
