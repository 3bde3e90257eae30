using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IF.Unity.IO.Scripts;

namespace IF.Unity.Preferences.Scripts
{
	/// <summary>
	/// Keeps the record of EULA acceptances in an encrypted file on disk.
	/// </summary>
	/// <remarks>The file is encrypted, so the record survives a restart and cannot be edited
	/// in place.</remarks>
	public class EulaAcceptanceFileStore : IEulaAcceptanceStore, IEulaAcceptanceSink
	{
		/// <summary>The file the record is kept in, inside the root it is given.</summary>
		public const string FileName = "eula-acceptance.json";

		private readonly EncryptedFileWriter _writer;
		private readonly Func<DateTime> _utcNow;

		/// <summary>Keeps the record in a file under <paramref name="rootPath"/>.</summary>
		/// <param name="rootPath">Where the record is kept.</param>
		/// <param name="utcNow">The clock, injectable so a test can pick the moment rather than
		/// read it. Defaults to <see cref="DateTime.UtcNow"/>.</param>
		/// <exception cref="ArgumentException"><paramref name="rootPath"/> is empty.</exception>
		public EulaAcceptanceFileStore(string rootPath, Func<DateTime> utcNow = null)
		{
			if (string.IsNullOrWhiteSpace(rootPath))
			{
				throw new ArgumentException("A directory to keep the record in is required.", "rootPath");
			}

			this._writer = new EncryptedFileWriter(rootPath);
			this._utcNow = utcNow ?? (() => DateTime.UtcNow);
		}

		/// <summary>Where the record is kept.</summary>
		public string FullPath
		{
			get { return Path.Combine(this._writer.RootPath, EulaAcceptanceFileStore.FileName); }
		}

		/// <inheritdoc cref="IEulaAcceptanceStore.Load"/>
		public IReadOnlyList<EulaAcceptanceRecord> Load()
		{
			EulaAcceptanceLog log;
			// An unreadable file loads as no acceptances here, but is left untouched until the
			// next Record sets it aside.
			return this.TryRead(out log) ? log.Acceptances : Array.Empty<EulaAcceptanceRecord>();
		}

		/// <summary>Adds <paramref name="record"/> to the file, keeping what is already there.</summary>
		/// <exception cref="ArgumentNullException"><paramref name="record"/> is <c>null</c>.</exception>
		/// <exception cref="IOException">The record could not be written.</exception>
		public void Record(EulaAcceptanceRecord record)
		{
			if (record == null)
			{
				throw new ArgumentNullException("record");
			}

			EulaAcceptanceLog log;
			// TryRead returns true when the file is absent, so a first record starts a new log
			// without attempting a move.
			if (!this.TryRead(out log))
			{
				// What is there now cannot be read, so it is filed away rather than written over.
				this.SetAsideUnreadable();
				log = new EulaAcceptanceLog();
			}

			log.Acceptances.Add(record);
			this._writer.Save(log, EulaAcceptanceFileStore.FileName);
		}

		/// <summary>
		/// Reads the log. <c>false</c> when it could not be read; when there is nothing there yet
		/// it is <c>true</c>. <paramref name="log"/> is an empty one unless something was read.
		/// </summary>
		private bool TryRead(out EulaAcceptanceLog log)
		{
			log = new EulaAcceptanceLog();

			if (!this._writer.Exists(EulaAcceptanceFileStore.FileName))
			{
				return true;
			}

			try
			{
				EulaAcceptanceLog onDisk = this._writer.Load<EulaAcceptanceLog>(EulaAcceptanceFileStore.FileName);
				// A file that decrypts but holds no list is treated as unreadable, so it is moved
				// aside before being replaced.
				if (onDisk == null || onDisk.Acceptances == null)
				{
					return false;
				}

				// Anything unreadable in the file passes through as nulls, which would fail the
				// whole set later where one record simply does not apply - leave it out rather
				// than fail the rest.
				log.Acceptances = onDisk.Acceptances.Where(a => a != null).ToList();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Sets an unreadable file aside rather than overwriting it, in case it can
		/// still be looked at.</summary>
		private void SetAsideUnreadable()
		{
			// Checked again because the file may have gone since TryRead looked.
			if (!this._writer.Exists(EulaAcceptanceFileStore.FileName))
			{
				return;
			}

			// Example: 2024-03-05 14:07:09.123 UTC gives
			// "eula-acceptance.unreadable-20240305T140709123Z.json"; the Z is a literal, so the
			// clock should return UTC.
			string stamp = this._utcNow().ToString("yyyyMMddTHHmmssfffZ");
			string name = Path.GetFileNameWithoutExtension(EulaAcceptanceFileStore.FileName) + ".unreadable-" + stamp +
				Path.GetExtension(EulaAcceptanceFileStore.FileName);

			// File.Move throws if a file with that name already exists, such as two set-asides in
			// the same millisecond, and the exception propagates out of Record without writing the
			// new record.
			File.Move(this.FullPath, Path.Combine(this._writer.RootPath, name));
		}
	}
}
