// Stand-in for a FoxServer backend (on Windows the interop assembly of a Visual FoxPro COM DLL,
// which cannot be built here). The response object FoxServer reads after the endpoint has run.
using System.Collections.Generic;

namespace FoxBackend
{
    public class FoxServerResponseClass
    {
        private int _statusCode = 200;
        private List<string> _headers = new List<string>();
        private int _nextHeader;
        private string _contentType = "application/json; charset=UTF-8";
        private bool _isFile;
        private string _filePath = "";
        private string _body = "";
        private string _location = "";

        public void SetStatusCode(int statusCode)
        {
            _statusCode = statusCode;
        }

        public void AddHeader(string name, string value)
        {
            _headers.Add($"{name}|{value}");
        }

        public void SetContentType(string contentType)
        {
            _contentType = contentType;
        }

        public void SetFile(string filePath)
        {
            _isFile = true;
            _filePath = filePath;
        }

        public void SetBody(string body)
        {
            _body = body;
        }

        public void SetLocation(string location)
        {
            _location = location;
        }

        public int GetStatusCode()
        {
            return _statusCode;
        }

        public bool HasNextHeader()
        {
            return _nextHeader < _headers.Count;
        }

        /// <summary>
        /// The next header as "Name|value"; each call moves on by one.
        /// </summary>
        public string GetHeader()
        {
            return _headers[_nextHeader++];
        }

        public string GetContentType()
        {
            return _contentType;
        }

        public bool GetIsFile()
        {
            return _isFile;
        }

        public string GetFilePath()
        {
            return _filePath;
        }

        public string GetBody()
        {
            return _body;
        }

        public string GetLocation()
        {
            return _location;
        }

        public void CleanUp()
        {
            _headers.Clear();
            _nextHeader = 0;
            _body = "";
            _filePath = "";
            _isFile = false;
        }
    }
}
