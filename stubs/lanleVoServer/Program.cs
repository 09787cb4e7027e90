// Stand-in for the lanleVo server (status check /mcs, client registration /mc) and for the
// what-is-my-IP service (/media/action/myip), on 127.0.0.1: mono lanleVoServer.exe <port> <security key>
using System;
using System.IO;
using System.Net;

namespace lanleVoServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			string securityKey = args[1];
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + args[0]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				HttpListenerRequest request = context.Request;
				string answer;
				switch (request.Url.AbsolutePath)
				{
					case "/mcs":
						answer = "SUCCESS";
						Console.WriteLine("status check from " + request.RemoteEndPoint.Address);
						break;
					case "/mc":
						if (request.QueryString["action"] == "reg" && request.QueryString["key"] == securityKey)
						{
							answer = "SUCCESS";
							Console.WriteLine("registered hid=" + request.QueryString["hid"] + " cn=" + request.QueryString["cn"] + " user=" + request.QueryString["user"]);
						}
						else
						{
							answer = "DENIED";
							Console.WriteLine("refused registration of hid=" + request.QueryString["hid"] + ": wrong key");
						}
						break;
					case "/media/action/myip":
						answer = request.RemoteEndPoint.Address.ToString();
						Console.WriteLine("outside IP asked by " + answer);
						break;
					default:
						context.Response.StatusCode = 404;
						answer = "not found";
						Console.WriteLine("not found: " + request.Url.AbsolutePath);
						break;
				}
				using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
				{
					writer.WriteLine(answer);
				}
			}
		}
	}
}
