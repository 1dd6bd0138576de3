/*
 * Reads string values from the local machine registry, builds and checks file-system paths, and
 * turns raw strings into typed values with fallbacks. Registry stores only a key path and opens
 * that key afresh on each read, so it sees values written after it was built. Url wraps a path
 * string, and FileSystem creates the directory it names.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace B3.CoreKit
{
	public class Registry
	{
		/// <summary>
		/// Built when the type is first used; only the path is stored, and no key is opened until
		/// GetString.
		/// </summary>
		private static Registry mTorbeTraSharedLocalMachine = new Registry(@"SOFTWARE\TorbeTra\Shared");

		public static Registry TorbeTraSharedLocalMachine
		{
			get { return mTorbeTraSharedLocalMachine; }
		}

		private string mKeyPath;

		public Registry(string keyPath)
		{
			this.mKeyPath = keyPath;
		}

		public string GetString(string name, string defaultValue)
		{
			// OpenSubKey gives null for a missing key, and using skips Dispose on null, so a
			// missing key or a missing value both yield defaultValue; non-string values come back
			// through ToString.
			using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(this.mKeyPath))
			{
				object value = key == null ? null : key.GetValue(name);
				return value == null ? defaultValue : value.ToString();
			}
		}
	}

	public interface IUrl
	{
		bool DoesDirectoryExist();
		IUrl AddFile(string fileName);
		string ToFileSystemPath();
	}

	// A folder or file path.
	public class Url : IUrl
	{
		private string mPath;

		public Url(string path)
		{
			this.mPath = path;
		}

		public bool DoesDirectoryExist()
		{
			return Directory.Exists(this.mPath);
		}

		public IUrl AddFile(string fileName)
		{
			// Path.Combine inserts the separator, so "C:\b" with "x.bak" gives "C:\b\x.bak"; a
			// rooted fileName replaces the base path entirely.
			return new Url(Path.Combine(this.mPath, fileName));
		}

		public string ToFileSystemPath()
		{
			return this.mPath;
		}
	}

	public class FileSystem
	{
		private static FileSystem mShared = new FileSystem();

		public static FileSystem Shared
		{
			get { return mShared; }
		}

		public void CreateDirectory(IUrl url)
		{
			// Creates any missing parent folders and does nothing when the directory already
			// exists.
			Directory.CreateDirectory(url.ToFileSystemPath());
		}
	}

	// Each getter gives the default where the value is null, empty or doesn't parse.
	public static class Value
	{
		public static string GetStringValue(string value, string defaultValue)
		{
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		public static DateTime GetDateTimeValue(string value, DateTime defaultValue)
		{
			DateTime result;
			// Parses with the current culture; a null value fails TryParse and yields the default.
			return DateTime.TryParse(value, out result) ? result : defaultValue;
		}
	}
}
