using System;
using Enterprise.XTrans;

namespace Example
{
	/// <summary>
	///   Sends one transaction from the command line
	/// </summary>
	public class Program
	{
		/// <summary>
		///   Starts the example: Example HOST PORT COMPANYKEY MODE [HEXKEY] NAME=VALUE...
		/// </summary>
		/// <returns>0 when the response came back, 1 on an error</returns>
		public static int Main(string[] args)
		{
			Processor processor = new Processor(args[0], int.Parse(args[1]), args[2], 5000);
			processor.EncryptionMode = Enum.Parse<EncryptionModeType>(args[3]);
			int next = 4;
			if(processor.EncryptionMode != EncryptionModeType.NONE)
			{
				processor.AddEncryptionKey(args[next++]);
			}
			for(; next < args.Length; next++)
			{
				int equals = args[next].IndexOf('=');
				processor.SetValue(args[next].Substring(0, equals), args[next].Substring(equals + 1));
			}

			string error = processor.Build();
			if(error.Length > 0)
			{
				Console.WriteLine(error);
				return 1;
			}
			Console.WriteLine("RequestXml:   " + processor.RequestXml);
			Console.WriteLine("RequestData:  " + processor.RequestData);

			error = processor.ProcessRequest();
			if(error.Length > 0)
			{
				Console.WriteLine(error);
				return 1;
			}
			Console.WriteLine("ResponseData: " + processor.ResponseData);
			Console.WriteLine("ResponseXml:  " + processor.ResponseXml);
			return 0;
		}
	}
}
