using System;
using System.IO;
using System.Net;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Generic;
#region HttpVerb Enum
/// <summary>
/// HttpVerb Enum.
/// </summary>
namespace PridaRio
{
	public enum HttpVerb
	{
		_GET_,
		_POST_,
		_PUT_,
		_DELETE_,
		_PATCH_
	}
}
#endregion

/// <summary>
/// HttpWebRequestWrap Class.
/// </summary>
namespace PridaRio
{
	#region HttpWebRequestWrap
	/// <summary>
	/// HttpWebRequestWrap: Provides an Abstract Way of Making Calls to API and receiving Responses
	/// </summary>
	internal partial class HttpWebRequestWrap : object
	{
		#region Variables
		private HttpVerb _Method;
		private HttpStatusCode _StatusCode;
		private string _EndPoint;
		private string _ContentType;
		private string _PostData;
		private string _PostDataFileName;
		private string _PostDataParamName;
		private Dictionary<string, string> _Headers;
		/// <summary>
		/// Boxed as a ValueType; every constructor sets it to false.
		/// </summary>
		private ValueType _DisableCertificateValidation;
		#endregion


		#region MakeRequest()
		/// <summary>
		/// Sends a Request to EndPont synchronously.
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public string MakeRequest(string parameters)
		{
			// A null response file name means the response is returned as a string rather than
			// saved.
			return this.MakeRequest(parameters, null);
		} // End of MakeRequest()

		public string MakeRequest()
		{
			return this.MakeRequest(null, null);
		} // End of MakeRequest()

		/// <summary>
		/// Sends a Request to EndPoint + parameters; returns the response body as text, or writes
		/// it to responseFileName and returns null. A 4xx or 5xx answer throws its WebException.
		/// </summary>
		public string MakeRequest(string parameters, string responseFileName)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.EndPoint + parameters);
			request.Method = this.HttpVerbName;
			request.ContentType = this.ContentType;
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			if ((bool)this._DisableCertificateValidation)
			{
				request.ServerCertificateValidationCallback = delegate { return true; };
			}
			foreach (KeyValuePair<string, string> header in this._Headers)
			{
				// Headers that HttpWebRequest keeps as properties can only be set through them.
				switch (header.Key.ToLowerInvariant())
				{
					case "accept": request.Accept = header.Value; break;
					case "content-type": request.ContentType = header.Value; break;
					case "user-agent": request.UserAgent = header.Value; break;
					case "referer": request.Referer = header.Value; break;
					default: request.Headers[header.Key] = header.Value; break;
				}
			}
			byte[] body = null;
			if (!string.IsNullOrEmpty(this._PostDataFileName))
			{
				// The file goes as one multipart/form-data part, typed with ContentType.
				string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
				byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + this._PostDataParamName + "\"; filename=\"" + Path.GetFileName(this._PostDataFileName) + "\"\r\nContent-Type: " + this.ContentType + "\r\n\r\n");
				byte[] file = File.ReadAllBytes(this._PostDataFileName);
				byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
				body = new byte[head.Length + file.Length + tail.Length];
				head.CopyTo(body, 0);
				file.CopyTo(body, head.Length);
				tail.CopyTo(body, head.Length + file.Length);
				request.ContentType = "multipart/form-data; boundary=" + boundary;
			}
			else if (!string.IsNullOrEmpty(this._PostData))
			{
				body = Encoding.UTF8.GetBytes(this._PostData);
			}
			if (body != null)
			{
				request.ContentLength = body.Length;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
			}
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				this._StatusCode = response.StatusCode;
				using (Stream stream = response.GetResponseStream())
				{
					if (responseFileName != null)
					{
						using (FileStream fileStream = File.Create(responseFileName))
						{
							stream.CopyTo(fileStream);
						}
						return null;
					}
					using (StreamReader reader = new StreamReader(stream))
					{
						return reader.ReadToEnd();
					}
				}
			}
		} // End of MakeRequest()
		#endregion


		#region Property Pass-Through Wrappers
		public HttpStatusCode StatusCode
		{
			get { return _StatusCode; }
		} // End of StatusCode
		public string EndPoint
		{
			get { return _EndPoint; }
			set
			{
				this._EndPoint = value;
				if (value != null && !_EndPoint.StartsWith("http", StringComparison.InvariantCultureIgnoreCase)) this._EndPoint = "http://" + _EndPoint;
			}
		} // End of EndPoint
		public string HttpVerbName
		{
			get
			{
				// Each verb name is wrapped in one underscore on each side, so dropping the first
				// and last character gives the bare HTTP method, e.g. "_POST_" becomes "POST".
				string _HttpVerbName = _Method.ToString().Substring(1);
				return _HttpVerbName.Substring(0, _HttpVerbName.Length - 1);
			}
		} // End of HttpVerbName
		public HttpVerb Method
		{
			get { return _Method; }
			set { _Method = value; }
		} // End of Method
		public string ContentType
		{
			get { return _ContentType; }
			set
			{
				// A null or empty content type falls back to "text/xml" instead of clearing the
				// field.
				if (!string.IsNullOrEmpty(value)) _ContentType = value;
				else _ContentType = "text/xml";
			}
		} // End of ContentType
		public string PostData
		{
			get { return _PostData; }
			set { _PostData = value; }
		} // End of PostData
		public string PostDataFileName
		{
			get { return _PostDataFileName; }
			set { _PostDataFileName = value; }
		}  // End of PostDataFileName
		public string PostDataParamName
		{
			get { return _PostDataParamName; }
			set { _PostDataParamName = value; }
		}  // End of PostDataParamName
		#endregion


		#region Other Properties
		public ValueType DisableCertificateValidation
		{
			get { return _DisableCertificateValidation; }
			set{_DisableCertificateValidation = value; }
		}
		#endregion


		#region Construction
		public HttpWebRequestWrap(string endpoint, HttpVerb method, string postData)
		{
			_DisableCertificateValidation = false;
			this.EndPoint = endpoint;
			this.ContentType = "text/xml";
			this._PostData = postData;
			this._Method = method;
			this._Headers = new Dictionary<string, string>();

		} // End of HttpWebRequestWrap()
		public HttpWebRequestWrap(string endpoint, HttpVerb method)
		{
			_DisableCertificateValidation = false;
			this.EndPoint = endpoint;
			this.ContentType = "text/xml";
			this._PostData = "";
			this._Method = method;
			this._Headers = new Dictionary<string, string>();
		}
		public HttpWebRequestWrap(string endpoint)
		{
			_DisableCertificateValidation = false;
			this.EndPoint = endpoint;
			this.ContentType = "text/xml";
			this._PostData = "";
			this._Method = HttpVerb._GET_;
			this._Headers = new Dictionary<string, string>();
		}
		public HttpWebRequestWrap()
		{
			_DisableCertificateValidation = false;
			this.EndPoint = "";
			this.ContentType = "text/xml";
			this._PostData = "";
			this._Method = HttpVerb._GET_;
			this._Headers = new Dictionary<string, string>();
		}
		#endregion


		public void MakeRequestSaveResponse(string parameters, string responseFileName)
		{
			this.MakeRequest(parameters, responseFileName);
		} // End of MakeRequestSaveResponse()
		/// <summary>
		/// Sends a Request to EndPont synchronously.
		/// </summary>
		/// <param name="responseFileName"></param>
		public void MakeRequestSaveResponse(string responseFileName)
		{
			// The null parameters argument is passed through to the shared overload together with
			// the target file.
			this.MakeRequest(null, responseFileName);
		} // End of MakeRequestSaveResponse()

		#region AddHeaders and AddHeader are now public
		public void AddHeaders(string headerNamesAndValues)
		{
			if (!string.IsNullOrEmpty(headerNamesAndValues))
			{
				// Input alternates name and value, e.g. "Accept|text/xml|X-Id|7" gives two
				// headers; an odd count of parts adds nothing at all.
				string[] arr = headerNamesAndValues.Split('|');
				int len = arr.Length;
				if (len > 1 && (len % 2) == 0)
				{
					// With an even count, stopping once i reaches len - 1 keeps i + 1 inside the
					// array for the last value.
					len = len - 1; // Fudge for the getting the condition correct in the Do Loop beneath.
					int i = 0;
					if (i < len)
					{
						do
						{
							this.AddHeader(arr[i], arr[i + 1]);
							i = i + 2;
						} while (i < len);
					}
				}
			}
		} // End of AddHeaders
		public void AddHeader(string headerName, string headerValue)
		{
			// An empty name or a null value is ignored; a repeated name replaces the earlier
			// value.
			if(!(string.IsNullOrEmpty(headerName)) && headerValue !=null) _Headers[headerName] = headerValue;
		} // End of AddHeader()
		public void ClearHeaders()
		{
			_Headers.Clear();
		} // End of ClearHeaders
		#endregion





	} // End of HttpWebRequestWrap 
	#endregion
} // End of Namespace
