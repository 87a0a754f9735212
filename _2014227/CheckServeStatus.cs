using System;
using System.Net;

namespace _2014227
{
    /// <summary>
    /// Connection check: Status is true when an HTTP GET of the address answers 200 within a few seconds.
    /// </summary>
    public class CheckServeStatus
    {
        public bool Status;

        public void CheckServe(string url)
        {
            Status = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 5000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Status = response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                Status = false;
            }
        }
    }
}
