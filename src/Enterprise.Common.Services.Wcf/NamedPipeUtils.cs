using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Text;

namespace Enterprise.Common.Services.Wcf
{
	/// <summary>
	/// A WCF net.pipe service publishes its pipe's GUID in Windows shared memory named after its
	/// address, so resolving works on Windows only; elsewhere it throws PlatformNotSupportedException.
	/// </summary>
	public static class NamedPipeUtils
	{
		private const string SharedMemoryNamePrefix = "net.pipe:E";
		// The shared memory starts with an "initialized" flag, padded to 4 bytes, then the GUID.
		private const int PipeGuidOffset = 4;

		public static NamedPipeClientStream OpenNamedPipeClientStream(string pipeName)
		{
			return new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
		}

		/// <summary>
		/// The address is the one decoded from the shared memory name, with its "+" host wildcard
		/// shown as localhost; it is encoded back the same way.
		/// </summary>
		public static string ResolveServiceUrlToPipeName(Uri serviceUrl)
		{
			var publishedAddress = serviceUrl.OriginalString.Replace("localhost", "+");
			var sharedMemoryName = SharedMemoryNamePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(publishedAddress));
			using (var sharedMemory = OpenSharedMemory(sharedMemoryName))
			using (var accessor = sharedMemory.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
			{
				accessor.Read(PipeGuidOffset, out Guid pipeGuid);
				return pipeGuid.ToString();
			}
		}

		private static MemoryMappedFile OpenSharedMemory(string name)
		{
			try
			{
				return MemoryMappedFile.OpenExisting(@"Global\" + name, MemoryMappedFileRights.Read);
			}
			catch (FileNotFoundException)
			{
				return MemoryMappedFile.OpenExisting(@"Local\" + name, MemoryMappedFileRights.Read);
			}
		}
	}
}
