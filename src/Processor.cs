using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

namespace Enterprise.XTrans
{
	public enum EncryptionModeType
	{
		NONE,
		RC2,
		DES,
		TripleDES,
		Rijndael
	};

	public struct TransactionAttribute
	{
		public string Name;
		public string Value;
	}
	
	/// <summary>
	///   Processes a string using algorithms defined in XTran
	///   Uses .NET Cryptographic libraries
	/// </summary>
	public class Processor
	{
#region Private instance variables
		private const int SOCKET_BUF_SIZE	= 1024;
		private string address				= string.Empty;	// IP Address
		private int port					= -1;			// Port Number
		private IPEndPoint ipep				= null;			// EndPoint for Socket
		private int timeout					= -1;			// Time to wait for processor
		private string netKey				= string.Empty;	// Network ID / Name
		private string conbr				= string.Empty;	// Company#
		
		private XmlDocument docRequest		= null;			// Request XML Document
		private XmlDocument docResponse		= null;			// Response XML Document
		private XmlElement elemFields		= null;			// Fields Element of Request

		private EncryptionModeType encryptionType = EncryptionModeType.NONE;	// Mode of Encryption
		private SymmetricAlgorithm algorithm = null;								// Encryption Algorithm
		private ICryptoTransform encryptor	= null;										// Encryptor
		private ICryptoTransform decryptor	= null;										// Decryptor
		private string encryptionKey;													// Encryption Secret Key

		private string transmissionString	= string.Empty;	// Transaction string as sent to processor
		private string rawResponse			= string.Empty;	// Entire unstripped response from processor
		private string errorMessage			= string.Empty;	// Error message (based on an had failure)
#endregion

#region Public Properties
		/// <summary>
		///   IP Address of server
		/// </summary>
		public string ServerIP { get { return address; } }

		/// <summary>
		///   Port server is listening on
		/// </summary>
		public int ServerPort { get { return port; } }

		/// <summary>
		///   Retrieves the company key used when creating the object
		/// </summary>
		public string CompanyKey { get { return conbr; } }

		/// <summary>
		///   Timeout (in milliseconds) to wait while receiving response
		/// </summary>
		public int TimeOut { get { return timeout; } }

		/// <summary>
		///   Encryption mode to encrypt with. Changing it will cause the keys to be re-created
		/// </summary>
		public EncryptionModeType EncryptionMode
		{
			get
			{
				return encryptionType;
			}
			set
			{
				// Clear out the algorithm if it is set, and cause it to be reset
				if(algorithm != null)
				{
					if (encryptor != null) encryptor.Dispose();
					if (decryptor != null) decryptor.Dispose();
					algorithm.Clear();
					algorithm = null;
					encryptionKey = string.Empty;
				}
				// The key is cleared only when an algorithm already exists, which happens after
				// the first Build with encryption. From then on, set the mode before adding key
				// parts, or the key added earlier is lost.
				encryptionType = value;
			}
		}

		/// <summary>
		///   NETKEY - Must be set if using an NETKEY
		/// </summary>
		public string NetKey
		{
			get { return netKey; }
			set { netKey = value; }
		}

		/// <summary>
		///   Xml of request, replacement for Request Property
		/// </summary>
		public string RequestXml
		{
			// Shows the unencoded request document, including GATEWAY_OBJECT once Build has added
			// it.
			get { return docRequest.OuterXml;	}
		}

		/// <summary>
		///   Outer XML of entire value to be sent to the processor
		/// </summary>
		public string RequestData
		{
			// Empty until Build succeeds.
			get { return transmissionString;	}
		}

		/// <summary>
		///   (Encrypted) Response string from the processor
		/// </summary>
		public string ResponseData
		{
			get { return rawResponse; }
		}

		/// <summary>
		///   (Decrypted) Response string from the processor
		/// </summary>
		public string ResponseXml
		{
			get
			{
				if(docResponse != null)
					return docResponse.OuterXml;
				else
					return string.Empty;
			}
		}

		/// <summary>
		///   Error that has occured
		/// </summary>
		public string LastError { get { return errorMessage; } }
#endregion

		/// <summary>
		///   Construct the Processor given the connection values
		///     - Calling this method creates the base document/transaction instructions, these may be overriden
		///       by with the Set methods below
		/// </summary>
		/// <param name="ServerIP">IP of Server to connect to</param>
		/// <param name="ServerPort">Port of Server to connect to</param>
		/// <param name="CompanyKey">Company# (conbr) or 16 byte key for direct gateway</param>
		/// <param name="TimeOut">Time (in milliseconds) to wait while receiving from the server</param>
		public Processor(string ServerIP, int ServerPort, string CompanyKey, int TimeOut)
		{
			// Default properties
			address = ServerIP;
			port = ServerPort;
			conbr = CompanyKey;
			timeout = TimeOut;
			
			// Build IPEndPoint
			setIPEndPoint();

			// Create new xml document and structure
			docRequest = new XmlDocument();
			XmlElement elemTrans = (XmlElement)docRequest.AppendChild(docRequest.CreateElement("TRANSACTION"));
			elemFields = (XmlElement)elemTrans.AppendChild(docRequest.CreateElement("FIELDS"));
		}
		
		/// <summary>
		///   Sets a transmission string's value
		/// </summary>
		/// <param name="KeyName">The Keyname (FIELD KEY attribute) to store (case sensitive)</param>
		/// <param name="KeyValue">The KeyValue to store (case sensitive)</param>
		public void SetValue(string KeyName, string KeyValue)
		{
			// Every call appends a new FIELD, so setting the same key twice sends both values.
			XmlElement elem = (XmlElement)elemFields.AppendChild(docRequest.CreateElement("FIELD"));
			elem.SetAttribute("KEY", KeyName);
			elem.AppendChild(docRequest.CreateTextNode(KeyValue));
		}

		/// <summary>
		///   Sets a transmission string's value, optionally encoded as a Base64 string
		/// </summary>
		/// <param name="KeyName">The Keyname (FIELD KEY attribute) to store (case sensitive)</param>
		/// <param name="KeyValue">The KeyValue to store (case sensitive)</param>
		/// <param name="Base64">Encode the string as Base64</param>
		public void SetValue(string KeyName, string KeyValue, bool Base64)
		{
			XmlElement elem = (XmlElement)elemFields.AppendChild(docRequest.CreateElement("FIELD"));
			elem.SetAttribute("KEY", KeyName);
			string stringValue = KeyValue;
			if(Base64)
			{
				// Encoding.ASCII replaces non-ASCII characters with '?' before Base64 encoding.
				stringValue = Convert.ToBase64String(Encoding.ASCII.GetBytes(stringValue));
			}
			elem.AppendChild(docRequest.CreateTextNode(stringValue));
		}

		/// <summary>
		///   Store a suggested value along with a type - processor decides what to do with that option
		/// </summary>
		/// <param name="KeyName">The Keyname (FIELD KEY attribute) to store (case sensitive)</param>
		/// <param name="KeyValue">The KeyValue to store (case sensitive)</param>
		/// <param name="AttributeValue">The value to store in the attribute "TYPE"</param>
		public void SetValue(string KeyName, string KeyValue, string AttributeValue)
		{
			XmlElement elem = (XmlElement)elemFields.AppendChild(docRequest.CreateElement("FIELD"));
			elem.SetAttribute("KEY", KeyName);
			elem.SetAttribute("TYPE", AttributeValue);
			elem.AppendChild(docRequest.CreateTextNode(KeyValue));
		}

		/// <summary>
		///   Store a suggested value along with an array of attributes, the processor decides what to do with them
		/// </summary>
		/// <param name="KeyName">The Keyname (FIELD KEY attribute) to store (case sensitive)</param>
		/// <param name="KeyValue">The KeyValue to store (case sensitive)</param>
		/// <param name="attributes">Array of attribute names/values to store along with the field</param>
		public void SetValue(string KeyName, string KeyValue, TransactionAttribute[] attributes)
		{
			XmlElement elem = (XmlElement)elemFields.AppendChild(docRequest.CreateElement("FIELD"));
			elem.SetAttribute("KEY", KeyName);
			elem.AppendChild(docRequest.CreateTextNode(KeyValue));
			foreach(TransactionAttribute attribute in attributes)
			{
				// Blank names are skipped, and a null Name throws here. An attribute named KEY
				// replaces the key set above, because SetAttribute overwrites.
				if(attribute.Name.Trim().Length > 0)
				{
					elem.SetAttribute(attribute.Name, attribute.Value);
				}
			}
		}

		/// <summary>
		///   Using all the previously set options, builds the transmission string for sending to the processor
		/// </summary>
		/// <returns>Empty string on success, error information upon failure</returns>
		public string Build()
		{
			// Cleared first so that an empty return value always means this Build succeeded.
			errorMessage = string.Empty;
			try
			{
				// Check to see if FIELD key GATEWAY_OBJECT exists
				XmlElement elemObjectName = (XmlElement)elemFields.SelectSingleNode(@"FIELD[@KEY=""GATEWAY_OBJECT""]");
				if(elemObjectName == null)
				{
					elemObjectName = (XmlElement)elemFields.AppendChild(docRequest.CreateElement("FIELD"));
					elemObjectName.SetAttribute("KEY", "GATEWAY_OBJECT");
				}
				// Set/Replace properties/version
				elemObjectName.SetAttribute("TYPE", "XTRAN");
				elemObjectName.SetAttribute("PLATFORM", "DOTNET");
				elemObjectName.SetAttribute("VER", Assembly.GetAssembly(typeof(Processor)).GetName().Version.ToString());

				// Encode the entirety of the docRequest.OuterXml
				string strOuterXmlEncoded = encodeData(docRequest.OuterXml);

				// Build the transmission string
				if(netKey.Equals(string.Empty))
				{
					// NETKEY is added only when one has been set; conbr is the REQUEST KEY in both
					// forms.
					transmissionString = string.Format(@"<REQUEST KEY=""{0}"">{1}</REQUEST>",
						conbr, strOuterXmlEncoded);
				}
				else
				{
					transmissionString = string.Format(@"<REQUEST KEY=""{0}"" NETKEY=""{1}"">{2}</REQUEST>",
						conbr, netKey, strOuterXmlEncoded);
				}
			}
			catch(Exception e)
			{
				errorMessage = "Building XML Failed : {Cause} " + e.Message;
			}
			return errorMessage;
		}

		
		/// <summary>
		///   Connects to the processor, sends the transmission string, then receives the response, and decodes it
		/// </summary>
		/// <returns>Empty string on success, error information upon failure</returns>
		public string ProcessRequest()
		{
			errorMessage = string.Empty;
			rawResponse = string.Empty;
			bool bContinue = true;

			// IPv4 TCP socket; each call opens and closes its own connection. Build must run
			// first, or an empty transmission string is sent.
			Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			if(timeout > 0)
			{
				sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
			}
			
			// Connect to the server
			try
			{
				sock.Connect(ipep);
			}
			catch(SocketException e)
			{
				errorMessage = string.Format("SOCKET_ERROR (Connect): {0} - {1}", e.NativeErrorCode, e.Message);
				bContinue = false;
			}
			catch(Exception e)
			{
				errorMessage = string.Format("ERROR (Connect): {0}", e.Message);
				bContinue = false;
			}
			
			// Send the data to be processed
			if(bContinue)
			{
				try
				{
					if(!sock.Connected)
					{
						throw new ApplicationException("SOCKET_ERROR (Send): Socket not connected.");
					}
					byte[] bTransmit = Encoding.ASCII.GetBytes(transmissionString);
					sock.Send(bTransmit);
				}
				catch(SocketException e)
				{
					errorMessage=string.Format("SOCKET_ERROR (Send): {0} - {1}", e.NativeErrorCode, e.Message);
					bContinue = false;
				}
				catch(ApplicationException e)
				{
					errorMessage=e.Message;
					bContinue = false;
				}
				catch(Exception e)
				{
					errorMessage=string.Format("ERROR (Send): {0}", e.Message);
					bContinue = false;
				}
			}

			// Receive the data from the processor/server
			if(bContinue)
			{
				try
				{
					if(!sock.Connected)
					{
						throw new ApplicationException("SOCKET_ERROR (Receive): Socket not connected.");
					}
					byte[] buffer;
					int bytesReceived;
					// Reads until the server closes the connection (0 bytes) or the closing
					// RESPONSE tag has arrived. When timeout > 0, a silent server makes Receive
					// throw a SocketException instead of blocking.
					do
					{
						buffer = new byte[SOCKET_BUF_SIZE];
						bytesReceived = sock.Receive(buffer, 0, SOCKET_BUF_SIZE, 0);
						// ASCII maps one byte to one character, so decoding each 1024-byte chunk
						// separately never splits a character.
						rawResponse += Encoding.ASCII.GetString(buffer, 0, bytesReceived);
					}
					while(bytesReceived > 0 && rawResponse.IndexOf("</RESPONSE>") <= -1);
					
					// Decode the response
					decodeResponse(rawResponse);
				}
				catch(SocketException e)
				{
					errorMessage=string.Format("SOCKET_ERROR (Receive): {0} - {1}", e.NativeErrorCode, e.Message);
				}
				catch(ApplicationException e)
				{
					errorMessage=e.Message;
				}
				catch(Exception e)
				{
					errorMessage=string.Format("ERROR (Receive): {0}", e.Message);
				}
			}

			// Shutdown only applies to a connected socket; Close runs on every path so the handle
			// is always released.
			if(sock.Connected)
			{
				sock.Shutdown(SocketShutdown.Both);
			}
			sock.Close();

			return errorMessage;
		}


		/// <summary>
		///   Adds key to the encryption key - if algorithm is already in session, it removes it and regenerates keys
		/// </summary>
		/// <param name="Key"></param>
		public void AddEncryptionKey(string Key)
		{
			// Clear out the algorithm if it is set, and cause it to be reset
			if(algorithm != null)
			{
				if (encryptor != null) encryptor.Dispose();
				if (decryptor != null) decryptor.Dispose();
				algorithm.Clear();
				algorithm = null;
				encryptionKey = string.Empty;
			}
			// After a Build with encryption, the first call here starts a new key; before that,
			// parts accumulate. String concatenation treats the initial null field as empty.
			encryptionKey += Key;
		}

		/// <summary>
		///   Resets the processor 
		///     - clears the request, the response and the last error so a new transaction can be built
		/// </summary>
		public void ResetObjects()
		{
			errorMessage = string.Empty;
			
			// Create new document and structure
			docRequest = new XmlDocument();
			// Rebuilds the same TRANSACTION/FIELDS skeleton as the constructor. Encryption
			// settings and the key are kept.
			XmlElement elemTrans = (XmlElement)docRequest.AppendChild(docRequest.CreateElement("TRANSACTION"));
			elemFields = (XmlElement)elemTrans.AppendChild(docRequest.CreateElement("FIELDS"));
			docResponse = null;

			transmissionString = string.Empty;
			rawResponse = string.Empty;
		}

		/// <summary>
		///   Cleans up the processor, closes out cryptographic instances and clears them
		/// </summary>
		~Processor()
		{
			// The finalizer releases only the crypto objects; sockets are closed inside
			// ProcessRequest.
			if(encryptor != null)
			{
				encryptor.Dispose();
				encryptor = null;
			}
			if(decryptor != null)
			{
				decryptor.Dispose();
				decryptor = null;
			}
			if(algorithm != null)
			{
				algorithm.Clear();
			}
			algorithm = null;
		}

		/// <summary>
		///   Sets the IPEndPoint for the Socket connection
		/// </summary>
		private void setIPEndPoint()
		{
			// Validate if the address is an IP 
			bool isIP = true;
			// Treated as a literal IP only when there are four dot-separated parts of at most
			// three characters, all ASCII '0'..'9' (48..57). Anything else goes to DNS. Parts
			// above 255 pass this check and are left for IPAddress.Parse to reject.
			string[] octets = this.address.Split('.');
			
			if(octets.Length == 4)
			{
				foreach(string octet in octets)
				{
					if(octet.Length > 3)
					{
						isIP = false;
						break;
					}
				}
				if(isIP == true)
				{
					foreach (byte character in Encoding.ASCII.GetBytes(string.Concat(octets)))
					{
						if (character < 48 || character > 57)
						{
							isIP = false;
							break;
						}
					}
				}
			}
			else
			{
				isIP = false;
			}
			
			if(isIP == true)
			{
				this.ipep = new IPEndPoint(IPAddress.Parse(this.address), this.port);
			}
			else
			{
				// Called from the constructor, so a failed lookup throws out of the constructor.
				// Only the first resolved address is used.
				IPHostEntry iphe = Dns.Resolve(this.address);
				this.ipep = new IPEndPoint(iphe.AddressList[0], this.port);
			}
		}


		/// <summary>
		///   Encodes a string using the configured cryptographic algorithm
		///     - If no encryption algorithm is selected, the string is not encrypted, but still
		///       encoded with Base64
		/// </summary>
		/// <param name="rawData">String to encode</param>
		/// <returns>Encoded string of Base64 Transmision string to send to processor</returns>
		private string encodeData(string rawData)
		{
			byte[] resultArray;
			
			// Set up encryption
			if(algorithm == null)
			{
				// Runs once per algorithm lifetime; later Builds reuse the same encryptor until
				// the mode or key changes or a decrypt fails.
				switch(encryptionType)
				{
					case EncryptionModeType.RC2:
					case EncryptionModeType.DES:
					case EncryptionModeType.TripleDES:
					case EncryptionModeType.Rijndael:
						// Create the specified algorithm
						algorithm = (SymmetricAlgorithm)CryptoConfig.CreateFromName(encryptionType.ToString());

						// Set padding to PKCS Standard and cipher mode to CBC
						algorithm.Padding = PaddingMode.PKCS7;
						algorithm.Mode = CipherMode.CBC;
				
						// Convert hex encryptionKey (ASCII string -> bytearray)
						byte[] key = convertHexString(this.encryptionKey);

						// Make an initialization vector, its size is specified by the algorithm
						int ivsize = (this.encryptionType == EncryptionModeType.Rijndael) ? 16 : 8;
						byte[] iv = new byte[ivsize];
						for(int i=0; i<ivsize; i++)
						{
							iv[i] = key[i];
						}

						// Create the encryptor and decryptor for this session
						encryptor = algorithm.CreateEncryptor(key, iv);
						decryptor = algorithm.CreateDecryptor(key, iv);
						break;
				}
			}

			// Examine the version, build the appropriate string
			if(algorithm != null)
			{
				byte[] resultBytes = Encoding.ASCII.GetBytes(rawData);
				MemoryStream memCrypt = new MemoryStream();
				CryptoStream streamCrypt = new CryptoStream(memCrypt, encryptor, CryptoStreamMode.Write);
				streamCrypt.Write(resultBytes, 0, resultBytes.Length);
				streamCrypt.FlushFinalBlock();
				resultArray = memCrypt.ToArray();
				streamCrypt.Close();
				memCrypt.Close();
			}
			else
			{
				// No algorithm is selected, revert to default encoder
				resultArray = Encoding.ASCII.GetBytes(rawData);
			}
			return Convert.ToBase64String(resultArray, 0, resultArray.Length);
		}

		/// <summary>
		///   Decodes a string using the configured cryptographic algorithm
		/// </summary>
		/// <param name="stringData">Response data to decode</param>
		private void decodeResponse(string stringData)
		{
			// Strip the response out of the response
			int start_pos = stringData.IndexOf(">") + 1;
			int end_pos = stringData.IndexOf("</");
			string encryptedData = stringData.Substring(start_pos, end_pos - start_pos);

			// Convert data here from base64 to the encryption byte array
			byte[] encryptedBytes = Convert.FromBase64String(encryptedData);

			// Decode if decryptor has been set, otherwise, just return the data
			if(algorithm != null)
			{
				// Decode the data using the encryption decryptor
				MemoryStream memCrypt = new MemoryStream(encryptedBytes);
				CryptoStream streamCrypt = new CryptoStream(memCrypt, decryptor, CryptoStreamMode.Read);
				StreamReader streamDecrypt = new StreamReader(streamCrypt);
				string decryptedData = string.Empty;
				try
				{
					decryptedData = streamDecrypt.ReadToEnd();
				}
				catch(CryptographicException)
				{
					// Not encrypted with this key, left for the plain XML below; the next Build re-creates the spent decryptor
					encryptor.Dispose();
					decryptor.Dispose();
					algorithm.Clear();
					algorithm = null;
				}
				streamDecrypt.Close();
				streamCrypt.Close();
				memCrypt.Close();

				// If decryption failed, decryptedData is still empty and LoadXml throws, which
				// falls through to parsing the bytes as plain ASCII XML.
				docResponse = new XmlDocument();
				try
				{
					docResponse.LoadXml(decryptedData);
				}
				catch
				{
					try
					{
						docResponse.LoadXml(Encoding.ASCII.GetString(encryptedBytes));
					}
					catch
					{
						throw new Exception("An encryption error has occurred. Check your encryption mode and/or keys.");
					}
				}
			}
			else
			{
				try
				{
					// Interpret the bytes as ASCII and place them into the document
					docResponse = new XmlDocument();
					docResponse.LoadXml(Encoding.ASCII.GetString(encryptedBytes));
				}
				catch
				{
					throw new Exception("An encryption error has occurred. Check your encryption mode and/or keys.");
				}
			}
		}

		/// <summary>
		///   Converts a string into a hex byte-stream
		/// </summary>
		/// <param name="hexString">The hex string to convert to a hex byte-stream</param>
		/// <returns>The converted hex byte-stream array, generated from the hex string</returns>
		private byte[] convertHexString(string hexString)
		{
			int arrayLen = hexString.Length / 2;
			byte[] convArray = new byte[arrayLen];

			int hexPosition = 0;
			int arrayPosition = 0;
			// Two hex characters make one byte, so "0A1B" gives { 0x0A, 0x1B }. An odd-length
			// string throws when Substring runs past the end.
			while(hexPosition < hexString.Length)
			{
				convArray[arrayPosition] = Convert.ToByte(hexString.Substring(hexPosition,2),16);
				hexPosition+=2;
				arrayPosition++;
			}
			return convArray;
		}
	}
}
