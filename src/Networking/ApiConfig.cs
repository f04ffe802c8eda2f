/*
 * Mutable static defaults: a 15-second common timeout, a 60-second download timeout and one retry.
 */
namespace implement.Networking
{
	public static class ApiConfig
	{
		public static class Common
		{
			public static int TimeoutSec = 15;
		}

		public static class Download
		{
			public static float TimeoutSec = 60f;
		}

		public static int RetryCount = 1;
	}
}
