/*
 * Downloads a binary manifest of relative paths and SHA-512 hashes from the configured base URL.
 * For each entry it checks that the path stays under the current directory, re-downloads the file
 * when the local hash differs, and then verifies the new copy. Main launches the last ".exe" entry
 * enumerated. Any failure shows a message box and stops the run, and files already replaced stay
 * in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Updater
{
	static class Program
	{
		private static string BASE_URL = Properties.Settings.Default.BaseUrl;
		/// <summary>
		/// SHA-512 digests are 64 bytes, so each manifest entry reads exactly this many hash bytes.
		/// </summary>
		private static int HASH_SIZE = 64;
		private static bool STYLES_ENABLED = false;

		public static void ShowMessageBox(string message)
		{
			// Visual styles are set up lazily, only once and only when a message actually has to
			// be shown.
			if (!STYLES_ENABLED)
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				STYLES_ENABLED = true;
			}
			MessageBox.Show(message);
		}

		public static bool AreByteArraysEqual(byte[] a1, byte[] a2) {
			// A null hash from a missing file never equals the expected array, so that file counts
			// as changed.
			return StructuralComparisons.StructuralEqualityComparer.Equals(a1, a2);
		}

		public static byte[] CalculateSHA512(string filePath) {
			try {
				using (SHA512 sha512 = SHA512.Create()) {
					using (FileStream stream = File.OpenRead(filePath)) {
						return sha512.ComputeHash(stream);
					}
				}
			} catch {
				return null;
			}
		}

		private static bool IsInsideBaseFolder(string relativePath) {
			string baseDir = Path.GetFullPath(Environment.CurrentDirectory);
			// The trailing separator keeps a base of "C:\app" from also matching "C:\app2\x".
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) {
				baseDir += Path.DirectorySeparatorChar;
			}
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, relativePath));
			return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
		}

		public static Dictionary<string, byte[]> DeserializeManifest(byte[] data) {
			Dictionary<string, byte[]> manifest = new Dictionary<string, byte[]>();
			using (MemoryStream stream = new MemoryStream(data)) {
				using (ManifestBinaryReader reader = new ManifestBinaryReader(stream)) {
					// The layout is a 7-bit count, then a length-prefixed path and 64 hash bytes
					// per entry. A duplicate path keeps its last hash.
					int entries = reader.Read7BitEncodedInt();
					for (int entryIdx = 0; entryIdx < entries; entryIdx++) {
						string key = reader.ReadString();
						manifest[key] = reader.ReadBytes(HASH_SIZE);
					}
				}
			}
			return manifest;
		}

		public static string UpdateFiles()
		{
			try
			{
				string executable = null;
				using (WebClient client = new WebClient())
				{
					Dictionary<string, byte[]> manifest = DeserializeManifest(client.DownloadData(BASE_URL + "updater_manifest.bin"));
					foreach(KeyValuePair<string, byte[]> file in manifest) {
						if (!IsInsideBaseFolder(file.Key)) {
							throw new Exception("Manifest entry '" + file.Key + "' points outside the application folder.");
						}

						if (!AreByteArraysEqual(CalculateSHA512(file.Key), file.Value)) {
							Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file.Key)));
							client.DownloadFile(BASE_URL + file.Key, file.Key);
							// This rehash confirms that the downloaded bytes match the manifest.
							if (!AreByteArraysEqual(CalculateSHA512(file.Key), file.Value)) {
								throw new Exception("File downloaded after patching has an invalid signature. Please try again later.");
							}
						}

						// The match is case-sensitive, and a later match replaces an earlier one.
						if (file.Key.EndsWith(".exe")) {
							executable = file.Key;
						}
					}
				}
				return executable;
			}
			catch (Exception error)
			{
				ShowMessageBox("Exception Thrown:\n  Type:    " + error.GetType().Name + "\n  Message: " + error.Message);
			}
			return null;
		}

		static void Main()
		{
			// This adds TLS 1.2 while keeping the protocols already enabled.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

			// Install all files
			string mainApp = UpdateFiles();
			if (mainApp == null) {
				return;
			}

			// Start the main app
			try
			{
				System.Diagnostics.Process.Start(mainApp);
			}
			catch (Exception e)
			{
				ShowMessageBox(e.ToString());
			}
		}
	}
}
