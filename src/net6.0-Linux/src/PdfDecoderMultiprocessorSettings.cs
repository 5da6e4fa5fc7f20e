/*
 * Plain container for three settings (a nullable resolution, render settings and a password), each
 * stored and returned unchanged with no checks.
 */
using Atalasoft.Imaging.Codec.Pdf;

namespace Atalasoft.PdfReader.Multiprocessing {
	public class PdfDecoderMultiprocessorSettings {
		private int? resolution;
		private RenderSettings renderSettings;
		private string password;
		/// <summary>
		/// Stays null until assigned; this class supplies no default.
		/// </summary>
		public int? Resolution {
			get {
				return resolution;
			}
			set {
				resolution = value;
			}
		}
		public RenderSettings RenderSettings {
			get {
				return renderSettings;
			}
			set {
				renderSettings = value;
			}
		}
		public string Password {
			get {
				return password;
			}
			set {
				password = value;
			}
		}

		public PdfDecoderMultiprocessorSettings() { }

	}
}
