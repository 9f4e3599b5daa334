// Stands in for the add-in's update server (Connect.szLiveUpateInstructionsUrl, szCodeGalleryUrl).
// Serves the plain files beside this exe under /liveupdate/, and /liveupdate/CodeGallery.zip
// zipped at start from CodeGallery.xml. Clients reach it through http_proxy: HttpListener matches
// a proxy-form request line (absolute URI) by its path.
// Usage: mono UpdateServer.exe [port]   (default 8080)
using System;
using System.IO;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;

namespace UpdateServer
{
	class Program
	{
		static void Main(string[] args)
		{
			string port = args.Length > 0 ? args[0] : "8080";
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			byte[] zip = Zip(Path.Combine(folder, "CodeGallery.xml"));

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://*:" + port + "/");
			listener.Start();
			Console.WriteLine("Update server on port " + port);
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				string name = ctx.Request.Url.AbsolutePath;
				byte[] data = null;
				if (name == "/liveupdate/CodeGallery.zip")
					data = zip;
				else if (name.StartsWith("/liveupdate/") && name.IndexOf("..") < 0 && File.Exists(Path.Combine(folder, name.Substring(12))))
					data = File.ReadAllBytes(Path.Combine(folder, name.Substring(12)));
				Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url + (data == null ? " 404" : " 200"));
				ctx.Response.StatusCode = data == null ? 404 : 200;
				if (data != null)
				{
					ctx.Response.ContentLength64 = data.Length;
					ctx.Response.OutputStream.Write(data, 0, data.Length);
				}
				ctx.Response.Close();
			}
		}

		static byte[] Zip(string file)
		{
			MemoryStream mem = new MemoryStream();
			using (ZipOutputStream zip = new ZipOutputStream(mem))
			{
				zip.PutNextEntry(new ZipEntry(Path.GetFileName(file)));
				byte[] data = File.ReadAllBytes(file);
				zip.Write(data, 0, data.Length);
				zip.CloseEntry();
			}
			return mem.ToArray();
		}
	}
}
