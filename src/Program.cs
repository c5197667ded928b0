/*
 * Hands the command-line arguments to UnityDriver and returns its result as the process exit code.
 */
using Mono.Linker;
using NiceIO;

namespace AlreTro
{
	public class Program
	{
		public static int Main(string[] args)
		{
			return new UnityDriver(args).RunDriver();
		}
	}
}
