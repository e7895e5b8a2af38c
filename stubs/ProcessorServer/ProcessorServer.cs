// Stand-in for the transaction processor (the gateway), for running and testing the library here.
// It is not the real gateway: it decodes each request and echoes its TRANSACTION back, encoded the same way.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Stubs
{
	/// <summary>
	///   Answers the requests of Enterprise.XTrans.Processor, one connection at a time
	/// </summary>
	public class ProcessorServer
	{
		private string mode;		// NONE, RC2, DES, TripleDES or Rijndael
		private string hexKey;		// Encryption key as hex

		/// <summary>
		///   Construct the stand-in with the encryption mode and hex key its clients use
		/// </summary>
		/// <param name="Mode">NONE, RC2, DES, TripleDES or Rijndael</param>
		/// <param name="HexKey">Encryption key as hex, ignored for NONE</param>
		public ProcessorServer(string Mode, string HexKey)
		{
			mode = Mode;
			hexKey = HexKey;
		}

		/// <summary>
		///   Reads one request from the client, answers it and closes the connection
		/// </summary>
		/// <param name="client">Connection accepted from a client</param>
		public void Answer(TcpClient client)
		{
			using(client)
			{
				NetworkStream stream = client.GetStream();
				string request = string.Empty;
				byte[] buffer = new byte[1024];
				int bytesReceived;
				while(request.IndexOf("</REQUEST>") < 0 && (bytesReceived = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					request += Encoding.ASCII.GetString(buffer, 0, bytesReceived);
				}

				string answer;
				try
				{
					int start = request.IndexOf(">") + 1;
					XmlDocument doc = new XmlDocument();
					byte[] data = Convert.FromBase64String(request.Substring(start, request.IndexOf("</REQUEST>") - start));
					doc.LoadXml(Encoding.ASCII.GetString(crypt(data, false)));
					answer = Convert.ToBase64String(crypt(Encoding.ASCII.GetBytes(doc.OuterXml), true));
					int keyPos = request.IndexOf(" KEY=\"") + 6;
					Console.WriteLine("KEY {0}: {1} FIELDs", request.Substring(keyPos, request.IndexOf('"', keyPos) - keyPos),
						doc.SelectNodes("/TRANSACTION/FIELDS/FIELD").Count);
				}
				catch(Exception e)
				{
					XmlDocument error = new XmlDocument();
					error.AppendChild(error.CreateElement("ERROR")).InnerText = e.Message;
					answer = Convert.ToBase64String(Encoding.ASCII.GetBytes(error.OuterXml));
					Console.WriteLine("ERROR: {0}", e.Message);
				}
				byte[] response = Encoding.ASCII.GetBytes("<RESPONSE>" + answer + "</RESPONSE>");
				stream.Write(response, 0, response.Length);
			}
		}

		/// <summary>
		///   Encrypts or decrypts data with the algorithm of the mode's name as the Processor does
		///     - CBC, PKCS7, the key from hex, the IV the key's first 8 bytes (16 for Rijndael)
		///     - With mode NONE the data is returned as it is
		/// </summary>
		/// <param name="data">Data to encrypt or decrypt</param>
		/// <param name="encrypting">Encrypt when true, decrypt when false</param>
		/// <returns>The encrypted or decrypted data</returns>
		private byte[] crypt(byte[] data, bool encrypting)
		{
			if(mode == "NONE")
			{
				return data;
			}
			using(SymmetricAlgorithm algorithm = (SymmetricAlgorithm)CryptoConfig.CreateFromName(mode))
			{
				algorithm.Padding = PaddingMode.PKCS7;
				algorithm.Mode = CipherMode.CBC;
				byte[] key = Convert.FromHexString(hexKey);
				byte[] iv = key[0..((mode == "Rijndael") ? 16 : 8)];
				using(ICryptoTransform transform = encrypting ? algorithm.CreateEncryptor(key, iv) : algorithm.CreateDecryptor(key, iv))
				{
					return transform.TransformFinalBlock(data, 0, data.Length);
				}
			}
		}

		/// <summary>
		///   Starts the stand-in: ProcessorServer PORT [MODE HEXKEY]
		/// </summary>
		public static void Main(string[] args)
		{
			string mode = (args.Length > 1) ? args[1] : "NONE";
			ProcessorServer server = new ProcessorServer(mode, (args.Length > 2) ? args[2] : string.Empty);
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("ProcessorServer ({0}) listening on 127.0.0.1:{1}", mode, args[0]);
			while(true)
			{
				server.Answer(listener.AcceptTcpClient());
			}
		}
	}
}
