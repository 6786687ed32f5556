using System;
using System.IO;
using System.Text;
using System.Threading;

namespace EdgeCode
{
	/// <summary>
	/// The start: EdgeCode &lt;driver.dll&gt;, with EDGE_CONFIG naming the runtime's configuration.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			ManualResetEventSlim closed = new ManualResetEventSlim();
			edgeCode edge;
			if (Start(args, closed.Set, out edge) != 0)
			{
				return 1;
			}
			closed.Wait();
			return 0;
		}

		/// <summary>
		/// Joins the service to its user callbacks and initializes it; command 101 then kills and
		/// releases the service and calls ended. Returns InitService's result.
		/// </summary>
		public static int Start(string[] args, Action ended, out edgeCode edge)
		{
			// The MQTT driver uses shift_jis; device libraries load by bare name from this folder.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);

			edge = new edgeCode();
			if (args.Length > 0)
			{
				edge.mEgFwDesc.stDLLPath = args[0];
			}
			EgUser user = new EgUser(edge.EGAPI, edge.mEgFwDesc, edge.STATE, edge.EGCONST);
			edge.AddUserFunc(user.egFwCBs);

			edgeCode service = edge;
			edge.mInstMainClose = () =>
			{
				service.KillService();
				service.Release();
				ended();
			};
			return edge.InitService();
		}
	}
}
