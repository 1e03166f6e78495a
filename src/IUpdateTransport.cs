/*
 * Declares update fetching: reading metadata bytes by path, and downloading files with byte-count
 * progress.
 */
using System;

namespace FenroRio {
	public interface IUpdateTransport {
		byte[] Metadata(string path, System.Threading.CancellationToken token);
		void Download(UpdateFile file, string destination, Action<long> received, System.Threading.CancellationToken token);
	}
}
