/*
 * Models a nested JSON reply: a response with a status flag, a numeric code and a data block whose
 * content list pairs buyerOpenUid with buyerNick.
 */
using System.Collections.Generic;

namespace SiteCore.taoObj
{
    public class api_userId_response
    {

        public Response response { get; set; }

        public class Response
        {
            public Data data { get; set; }

            /// <summary>
            /// The success flag is held as a string, not a bool.
            /// </summary>
            public string success { get; set; }

            public int code { get; set; }
        }

        public class Data
        {
            public List<ContentItem> content { get; set; }
        }

        public class ContentItem
        {
            public string buyerOpenUid { get; set; }
            public string buyerNick { get; set; }
        }
    }
}
