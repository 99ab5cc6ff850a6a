/*
 * Wraps one shared HttpClient around a fixed base URI and exposes blocking GET, PUT, POST and
 * DELETE helpers that return parsed JSON, raw text, a buffered stream or a success flag. Every
 * call resolves its relative path against fApiUri and waits on the async client call with .Result.
 * Headers set on fClient.DefaultRequestHeaders, such as the Basic authorization set here, travel
 * with every later request. The PUT variants only differ in how they build the HttpContent; all of
 * them end in PutLow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using System.Security.Cryptography;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELLEVEX
{   public class TRest
    {
        public static string Scheme => @"http";
        public static string SchemeSecure => @"https";

        protected readonly Uri fApiUri;

        protected readonly HttpClient fClient = new HttpClient();

        public TRest(Uri aApiUri) { fApiUri = aApiUri; }

        public TRest(string aApiUri) { fApiUri = new Uri(aApiUri); }

        /// <summary>
        /// Builds "user:password", encodes it as ASCII and then as base64, and stores the result as
        /// a default header. ASCII encoding turns characters outside ASCII into '?'.
        /// </summary>
        public void SetBasicAuthentication(string aUserName, string aPassword)
        {   fClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Basic", System.Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(aUserName + @":" + aPassword)));
        }

        public static string SHA256HashPassword(string aPassword)
        {   string lResult = "";
            byte[] lHash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(aPassword));
            // Each byte becomes two upper-case hex digits, so the 32-byte digest yields 64
            // characters. For example, 0xAB gives "AB", which the next step turns into "ab".
            foreach (byte b in lHash) lResult += $"{b:X2}";
            return lResult.ToLower();
        }

        /// <summary>
        /// Returns null on a non-success status and also on any exception, including network
        /// failures and bodies that are not valid JSON. aLogError only controls whether these cases
        /// are logged.
        /// </summary>
        public JToken Get(string aRelativeURL, bool aLogError = true)
        {   //Non-default headers must be added with each call
            JToken lResult;
            try
            {   using var lResponse = fClient.GetAsync(new Uri(fApiUri, aRelativeURL).AbsoluteUri).Result;
                if (!lResponse.IsSuccessStatusCode)
                {   if (aLogError) Log.WriteLn($"## error in GET request on {aRelativeURL}: {lResponse.StatusCode}", LogLevel.llError);
                    return null;
                }
                // The body is parsed only after the status check, so error pages are never handed
                // to the JSON parser.
                lResult = JToken.Parse(lResponse.Content.ReadAsStringAsync().Result);
            }
            catch (Exception lException)
            {   if (aLogError) Log.WriteLn(@"## exception in GET request on " + aRelativeURL + ": " + lException.Message, LogLevel.llError);
                return null;
            }
            return lResult;
        }

        /// <summary>
        /// Unlike the overload above, this one has no try block, so transport and parse exceptions
        /// reach the caller.
        /// </summary>
        public JToken Get(string aRelativeURL, out HttpStatusCode aStatusCode)
        {   string lURL = new Uri(fApiUri, aRelativeURL).AbsoluteUri;
            using var lResponse = fClient.GetAsync(lURL).Result;
            // The status code is assigned before the success check, so the caller still gets it
            // when the method returns null.
            aStatusCode = lResponse.StatusCode;
            if (lResponse.IsSuccessStatusCode)
            {   return JToken.Parse(lResponse.Content.ReadAsStringAsync().Result);
            }
            return null;
        }

        /// <summary>
        /// Returns the unparsed body, or null on a non-success status, and logs nothing.
        /// </summary>
        public string GetAsString(string aRelativeURL)
        {   using (var lResponse = fClient.GetAsync(new Uri(fApiUri, aRelativeURL).AbsoluteUri).Result)
            {   if (!lResponse.IsSuccessStatusCode) return null;
                return lResponse.Content.ReadAsStringAsync().Result;
            }
        }

        public async Task<MemoryStream> GetRawAsync(string aRelativeURL, bool aLogError = true)
        {   //Non-default headers must be added with each call
            using var lResponse = fClient.GetAsync(new Uri(fApiUri, aRelativeURL).AbsoluteUri).Result;
            if (lResponse.IsSuccessStatusCode)
            {   using Stream lContentStream = await lResponse.Content.ReadAsStreamAsync();
                var lResult = new MemoryStream();
                // After the copy, Position is at the end of the buffered data, so a reader must
                // set it to 0 before reading.
                lContentStream.CopyTo(lResult);
                return lResult;
            }
            if (aLogError) Log.WriteLn($"## error in GET request on {aRelativeURL}: {lResponse.StatusCode}", LogLevel.llError);
            return null;
        }

        /// <summary>
        /// aURL is used exactly as given and is not resolved against fApiUri.
        /// </summary>
        public JToken GetAbs(string aURL, bool aLogError = true)
        {   using var lResponse = fClient.GetAsync(aURL).Result;
            if (lResponse.IsSuccessStatusCode)
            {   return JToken.Parse(lResponse.Content.ReadAsStringAsync().Result);
            }
            if (aLogError) Log.WriteLn($"## error in GET request on {aURL}: {lResponse.StatusCode}", LogLevel.llError);
            return null;
        }

        public bool Put(string aRelativeURL, string aData, string aContentType = @"application/json")
        {   using var lDataBuffer = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(aData));
                var lPayload = new StreamContent(lDataBuffer);
                lPayload.Headers.ContentType = new MediaTypeHeaderValue(aContentType);
                return PutLow(aRelativeURL, lPayload);
        }

        public bool PutFromBytes(string aRelativeURL, byte[] aData, string aContentType = @"application/octet-stream")
        {   var lPayload = new ByteArrayContent(aData);
            lPayload.Headers.ContentType = new MediaTypeHeaderValue(aContentType);
            return PutLow(aRelativeURL, lPayload);
        }

        /// <summary>
        /// The caller still owns aStream, and the upload starts at the stream's current position.
        /// </summary>
        public bool PutFromStream(string aRelativeURL, Stream aStream, string aContentType = @"application/octet-stream")
        {   var lPayload = new StreamContent(aStream);
            lPayload.Headers.ContentType = new MediaTypeHeaderValue(aContentType);
            return PutLow(aRelativeURL, lPayload);
        }

        public bool PutFromFile(string aRelativeURL, string aFileName, string aContentType = @"application/octet-stream")
        {   using var lDataStream = new System.IO.FileStream(aFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            var lPayload = new StreamContent(lDataStream);
            lPayload.Headers.ContentType = new MediaTypeHeaderValue(aContentType);
            return PutLow(aRelativeURL, lPayload);
        }

        /// <summary>
        /// Reports only whether the status code was a success. The response body is discarded and
        /// nothing is logged.
        /// </summary>
        protected bool PutLow(string aRelativeURL, HttpContent aContent)
        {   //Non-default headers must be added with each call
            var lRequest = new HttpRequestMessage(HttpMethod.Put, new Uri(fApiUri, aRelativeURL).AbsoluteUri) { Content = aContent };
            using var lResponse = fClient.SendAsync(lRequest).Result;
            return lResponse.IsSuccessStatusCode;
        }

        public bool Post(string aRelativeURL, JToken aData)
        //this must use StringContent or other HttpContent types, using other .NET stream objects might crash due to the
        //"HTTP: Request-Sent: The request was canceled" error message as the result.
        //also, JSON encoded objects must use MediaType of: "application/json", otherwise there may be a
        //"The server returned an invalid or unrecognized response" error message.
        {   //Non-default headers must be added with each call
            // When aData is null, no body is sent. ToString() with no arguments produces indented
            // JSON.
            HttpContent lContent = (aData is not null) ? new StringContent(aData.ToString(), System.Text.Encoding.UTF8, @"application/json") : null;

            using var lResponse = fClient.PostAsync(new Uri(fApiUri, aRelativeURL).AbsoluteUri, lContent).Result;
            if (lResponse.IsSuccessStatusCode) return true;
            Log.WriteLn($"## error in POST request on {aRelativeURL}: {lResponse.StatusCode}", LogLevel.llError);
            return false;
        }

        public string PostAndGetAsString(string aRelativeURL, JToken aData)
        {   //Non-default headers must be added with each call
            // Formatting.None sends compact JSON. A null aData sends no body, the same as in Post.
            HttpContent lContent = (aData is not null) ? new StringContent(aData.ToString(Formatting.None), System.Text.Encoding.UTF8, @"application/json") : null;

            using var lResponse = fClient.PostAsync(new Uri(fApiUri, aRelativeURL).AbsoluteUri, lContent).Result;
            // A null return can come from the HTTP status alone. A successful response with an
            // empty body returns an empty string instead.
            if (!lResponse.IsSuccessStatusCode) return null;
            return lResponse.Content.ReadAsStringAsync().Result;
        }

        public string Delete(string aRelativeURL)
        {   //Non-default headers must be added with each call
            using var lResponse = fClient.DeleteAsync(new Uri(fApiUri, aRelativeURL).AbsoluteUri).Result;
            // The failure is always logged, because there is no aLogError switch. A successful
            // call returns the response body, which may be empty.
            if (!lResponse.IsSuccessStatusCode)
            {   Log.WriteLn($"## error in DELETE request on {aRelativeURL}: {lResponse.StatusCode}", LogLevel.llError);
                return null;
            }
            return lResponse.Content.ReadAsStringAsync().Result;
        }
    }
}
