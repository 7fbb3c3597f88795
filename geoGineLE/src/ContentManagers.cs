using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Ionic.Zip;
using System.IO;

namespace sydedor.geoGineLE
{
	/// <summary>
	/// Caches assets by name and records disposable ones so Unload can free them.
	/// </summary>
	internal class DefaultContentManager : ContentManager
	{
		#region Fields

		private Dictionary<string, object> loadedAssets = new Dictionary<string, object>();
		private List<IDisposable> disposableAssets = new List<IDisposable>();

		#endregion

		public string TempPath
		{
			get { return RootDirectory; }
		}

		#region Constructors

		public DefaultContentManager(IServiceProvider services, string rootDirectory)
				:
				base(services, rootDirectory)
		{ }

		#endregion

		#region Load

		public override T Load<T>(string assetName)
		{
			// If this asset was loaded before, just return it.
			if (loadedAssets.ContainsKey(assetName))
			{
				// Graphics resources and sounds that have been disposed, e.g. after the device is
				// lost, are read again instead of being returned dead; the new copy is
				// cached and recorded in their place.
				T tmpAsset = (T)loadedAssets[assetName];

				// check if asset is a texture because if they were retrieved when context is lost
				// then they have to load again
				GraphicsResource tmpGfxResource = tmpAsset as GraphicsResource;
				if ((tmpGfxResource != null) && tmpGfxResource.IsDisposed)
				{
					tmpAsset = ReadAsset<T>(assetName, RecordDisposableAsset);
				}
				else
				{
					SoundEffect tmpSoundEffect = tmpAsset as SoundEffect;
					if ((tmpSoundEffect != null) && tmpSoundEffect.IsDisposed)
					{
						tmpAsset = ReadAsset<T>(assetName, RecordDisposableAsset);
					}
				}

				loadedAssets[assetName] = tmpAsset;
				return tmpAsset;
			}

			// Otherwise, load the asset and add it to the loaded assets.
			T asset = ReadAsset<T>(assetName, RecordDisposableAsset);
			loadedAssets.Add(assetName, asset);

			return asset;
		}

		#endregion

		#region Unload

		/// <summary>
		/// Disposes every recorded asset, then forgets the cache so the next Load reads from
		/// storage again.
		/// </summary>
		public override void Unload()
		{
			foreach (IDisposable disposable in disposableAssets)
			{
				disposable.Dispose();
			}

			loadedAssets.Clear();
			disposableAssets.Clear();
		}

		private void RecordDisposableAsset(IDisposable disposable)
		{
			disposableAssets.Add(disposable);
		}

		#endregion
	}

	internal class ZipContentManager : DefaultContentManager
	{
		// used to read encrypted binary file from the zip file
		public Stream OpenStreamRaw(string assetName)
		{
			// Zip entries use forward slashes, so backslash asset names are converted. This lookup
			// adds no ".xnb" extension; null is returned when the entry is missing.
			ZipEntry zipEntry = zipFile[assetName.Replace('\\', '/')];
			if (zipEntry != null)
			{
				// A code of 0 reads entries without a password. Otherwise the decimal text of the
				// code is the password.
				if (contentCode != 0)
				{
					zipEntry.Password = contentCode.ToString();
				}
				return zipEntry.OpenReader();
			}
			return null;
		}

		protected override Stream OpenStream(string assetName)
		{
			ZipEntry zipEntry = zipFile[assetName.Replace('\\', '/') + ".xnb"];
			if (zipEntry != null)
			{
				if (contentCode != 0)
				{
					zipEntry.Password = contentCode.ToString();
				}
				return zipEntry.OpenReader();
			}
			return null;
		}

		private long contentCode;
		private ZipFile zipFile;

		/// <summary>
		/// The root directory is a new unique temp folder, exposed as TempPath; assets themselves
		/// are read from the zip.
		/// </summary>
		public ZipContentManager(IServiceProvider services, string zipFile, long contentCode) :
			base(services, Path.GetTempPath() + Guid.NewGuid().ToString () + "/")
		{
			this.contentCode = contentCode;
			this.zipFile = new ZipFile(zipFile);
		}
	}
}
