using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Enterprise.XTrans;
using Stubs;
using Xunit;

namespace Enterprise.XTrans.Tests
{
	/// <summary>
	///   Composing, building, resetting and sending a transaction through Processor as a caller uses it
	/// </summary>
	public class ProcessorTests
	{
		private const string TripleDESKey = "0123456789ABCDEFFEDCBA98765432100011223344556677";

		/// <summary>
		///   Serves one connection with each stand-in gateway in turn on a free loopback port
		/// </summary>
		/// <returns>The port the stand-ins listen on</returns>
		private static int serve(params ProcessorServer[] servers)
		{
			// Port 0 lets the OS choose a port, and only after Start does LocalEndpoint report it.
			// Starting here, before the task runs, queues a client that connects right after serve
			// returns instead of refusing it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Task.Run(() =>
			{
				foreach(ProcessorServer server in servers)
				{
					server.Answer(listener.AcceptTcpClient());
				}
				listener.Stop();
			});
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		/// <summary>
		///   A loopback port on which nothing listens
		/// </summary>
		private static int freePort()
		{
			// The port is released again at once, so a connection to it is expected to be refused.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		[Fact]
		public void SetValueFormsComposeFields()
		{
			// Port 1 is never contacted because this test never calls ProcessRequest.
			Processor processor = new Processor("127.0.0.1", 1, "company", 1000);
			processor.SetValue("PLAIN", "text");
			processor.SetValue("ENCODED", "text", true);
			processor.SetValue("TYPED", "text", "SUGGEST");
			TransactionAttribute[] attributes = new TransactionAttribute[2];
			attributes[0].Name = "A";
			attributes[0].Value = "1";
			// The expected XML carries no attribute for this blank name, so SetValue must leave it
			// out.
			attributes[1].Name = " ";
			attributes[1].Value = "2";
			processor.SetValue("LISTED", "text", attributes);

			Assert.Equal("<TRANSACTION><FIELDS><FIELD KEY=\"PLAIN\">text</FIELD><FIELD KEY=\"ENCODED\">dGV4dA==</FIELD>"
				+ "<FIELD KEY=\"TYPED\" TYPE=\"SUGGEST\">text</FIELD><FIELD KEY=\"LISTED\" A=\"1\">text</FIELD></FIELDS></TRANSACTION>",
				processor.RequestXml);
		}

		[Fact]
		public void BuildWrapsEncodedTransaction()
		{
			Processor processor = new Processor("127.0.0.1", 1, "company", 1000);
			processor.SetValue("AMOUNT", "1.00");
			// The second Build must also succeed, and the single GATEWAY_OBJECT asserted below
			// shows that rebuilding does not add a second gateway field.
			Assert.Equal(string.Empty, processor.Build());
			Assert.Equal(string.Empty, processor.Build());

			string transaction = processor.RequestXml;
			Assert.Equal("<REQUEST KEY=\"company\">" + Convert.ToBase64String(Encoding.ASCII.GetBytes(transaction)) + "</REQUEST>",
				processor.RequestData);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(transaction);
			XmlNodeList gateway = doc.SelectNodes("/TRANSACTION/FIELDS/FIELD[@KEY='GATEWAY_OBJECT']");
			Assert.Single(gateway);
			Assert.Equal("XTRAN", ((XmlElement)gateway[0]).GetAttribute("TYPE"));
			Assert.Equal("DOTNET", ((XmlElement)gateway[0]).GetAttribute("PLATFORM"));
			Assert.NotEmpty(((XmlElement)gateway[0]).GetAttribute("VER"));

			// NetKey set after a Build reaches RequestData only when Build runs again.
			processor.NetKey = "net";
			processor.Build();
			Assert.StartsWith("<REQUEST KEY=\"company\" NETKEY=\"net\">", processor.RequestData);
		}

		[Fact]
		public void BuildReportsKeyOfWrongSize()
		{
			Processor processor = new Processor("127.0.0.1", 1, "company", 1000);
			processor.EncryptionMode = EncryptionModeType.DES;
			// 32 hex digits make 16 bytes, which is too long for DES, so Build must fail and
			// report it.
			processor.AddEncryptionKey("00112233445566778899AABBCCDDEEFF");

			string error = processor.Build();
			Assert.StartsWith("Building XML Failed : {Cause}", error);
			Assert.Equal(error, processor.LastError);
		}

		[Fact]
		public void ResetObjectsStartsNextTransaction()
		{
			Processor processor = new Processor("127.0.0.1", freePort(), "company", 1000);
			processor.SetValue("AMOUNT", "1.00");
			processor.Build();
			// Nothing listens on the port, so the send fails first, leaving a LastError and
			// request data for ResetObjects to clear.
			Assert.NotEmpty(processor.ProcessRequest());

			processor.ResetObjects();
			Assert.Equal("<TRANSACTION><FIELDS /></TRANSACTION>", processor.RequestXml);
			Assert.Equal(string.Empty, processor.RequestData);
			Assert.Equal(string.Empty, processor.ResponseXml);
			Assert.Equal(string.Empty, processor.LastError);
		}

		[Fact]
		public void ProcessRequestReportsRefusedConnection()
		{
			Processor processor = new Processor("127.0.0.1", freePort(), "company", 1000);
			processor.Build();
			Assert.StartsWith("SOCKET_ERROR (Connect)", processor.ProcessRequest());
		}

		[Fact]
		public void ProcessRequestRoundTripsPlain()
		{
			Processor processor = new Processor("localhost", serve(new ProcessorServer("NONE", string.Empty)), "company", 5000);
			processor.SetValue("AMOUNT", "1.00");
			processor.SetValue("NAME", "Jane");
			processor.Build();

			Assert.Equal(string.Empty, processor.ProcessRequest());
			Assert.StartsWith("<RESPONSE>", processor.ResponseData);
			Assert.Equal(processor.RequestXml, processor.ResponseXml);
		}

		[Fact]
		public void ProcessRequestReadsResponseSentInPieces()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Processor processor = new Processor("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "company", 5000);
			processor.SetValue("AMOUNT", "1.00");
			processor.Build();
			// With no encryption mode set, the reply is only the base64 of the request XML, so it
			// decodes back to RequestXml.
			string answer = Convert.ToBase64String(Encoding.ASCII.GetBytes(processor.RequestXml));
			Task.Run(() =>
			{
				using(TcpClient client = listener.AcceptTcpClient())
				{
					NetworkStream stream = client.GetStream();
					byte[] buffer = new byte[1024];
					string request = string.Empty;
					while(request.IndexOf("</REQUEST>") < 0)
					{
						request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
					}
					// The reply is split after 8 characters, with a 200 ms pause in between.
					// ProcessRequest must keep reading until the closing tag rather than parse the
					// first piece.
					byte[] first = Encoding.ASCII.GetBytes("<RESPONSE>" + answer.Substring(0, 8));
					stream.Write(first, 0, first.Length);
					Thread.Sleep(200);
					byte[] rest = Encoding.ASCII.GetBytes(answer.Substring(8) + "</RESPONSE>");
					stream.Write(rest, 0, rest.Length);
				}
				listener.Stop();
			});

			Assert.Equal(string.Empty, processor.ProcessRequest());
			Assert.Equal(processor.RequestXml, processor.ResponseXml);
		}

		[Theory]
		[InlineData(EncryptionModeType.Rijndael, "00112233445566778899AABBCCDDEEFF")]
		[InlineData(EncryptionModeType.TripleDES, TripleDESKey)]
		public void ProcessRequestRoundTripsEncrypted(EncryptionModeType mode, string hexKey)
		{
			Processor processor = new Processor("127.0.0.1", serve(new ProcessorServer(mode.ToString(), hexKey)), "company", 5000);
			processor.EncryptionMode = mode;
			processor.AddEncryptionKey(hexKey);
			processor.SetValue("AMOUNT", "1.00");
			processor.SetValue("NAME", "Jane");
			processor.Build();

			Assert.Equal(string.Empty, processor.ProcessRequest());
			Assert.Equal(processor.RequestXml, processor.ResponseXml);
		}

		[Fact]
		public void ProcessRequestLoadsUnencryptedReply()
		{
			Processor processor = new Processor("127.0.0.1",
				serve(new ProcessorServer("NONE", string.Empty), new ProcessorServer("TripleDES", TripleDESKey)), "company", 5000);
			processor.EncryptionMode = EncryptionModeType.TripleDES;
			processor.AddEncryptionKey(TripleDESKey);
			processor.SetValue("AMOUNT", "1.00");
			processor.Build();
			Assert.Equal(string.Empty, processor.ProcessRequest());
			Assert.StartsWith("<ERROR>", processor.ResponseXml);

			processor.ResetObjects();
			processor.SetValue("AMOUNT", "2.00");
			processor.Build();
			Assert.Equal(string.Empty, processor.ProcessRequest());
			Assert.Equal(processor.RequestXml, processor.ResponseXml);
		}
	}
}
