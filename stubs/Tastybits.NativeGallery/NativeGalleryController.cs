// Device stand-in for the photo gallery: this host has none, so there is no controller and no picture.
using UnityEngine;

namespace Tastybits.NativeGallery
{
	public enum ImageOrientation
	{
	}

	public delegate void GalleryCallback(Texture2D texture, WWW videoWWW, ImageOrientation orientation);

	public class NativeGalleryController : MonoBehaviour
	{
		public bool isVideoAllowed;

		public static NativeGalleryController instance {
			get { return null; }
		}

		public static void OpenGallery(GalleryCallback callback)
		{
			Debug.Log("NativeGallery: no gallery on this host");
		}
	}
}
