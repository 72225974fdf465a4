/*
 * Base class for every page. The constructor fills each public property marked ImportFromContainer
 * by resolving its type from DIContainer through reflection, so subclasses only declare such
 * properties. It then picks, once per process, a font name by culture. ViewDidLoad applies that
 * font to the controls of the view tree, and ViewDidAppear copies PageTitle to the window. SignOut
 * stops mirroring, closes the service, calls the OnSignOut hook and returns to sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using AppKit;
using VisionExchangeApp.Models.Services;
using VisionExchangeApp.Models.Services.Platform;
using VisionExchangeApp.Services.VisionExchangeAPI;
using VisionExchangeApp.Models.Services.Mirroring;
using System.Reflection;
using System.Globalization;

// リフレクション:プロパティの値をセットされるようにする仕組みを作る
namespace VisionExchangeApp.ViewControllers
{
    public abstract class PageController : NSViewController
    {
        /// <summary>
        /// Window title used by ViewDidAppear; subclasses replace it in their constructor or in
        /// ViewDidLoad.
        /// </summary>
        public string PageTitle { get; set; } = "Vision Exchange";

        private static bool EnableSSTFonts{ get; set; } = true;
        public static string FontName { get; set; }

        [ImportFromContainer]
        public IResourceService ResourceService { get; set; }

        [ImportFromContainer]
        public IPlatformService PlatformService { get; set; }

        [ImportFromContainer]
        public IVisionExchangeService VisionExchangeService { get; set; }

        [ImportFromContainer]
        public IScreenMirroringService ScreenMirroringService { get; set; }

        public virtual void OnSignOut()
        {
        }

        /// <summary>
        /// Steps run in order: mirroring stops before the service closes, and OnSignOut runs before
        /// the segue to sign-in.
        /// </summary>
        public async void SignOut()
        {
            await ScreenMirroringService.StopTaskAsync();
            await VisionExchangeService.Close();
            OnSignOut();
            PerformSegue("SignInPage", this);
        }

        protected PageController(IntPtr handle)
		: base(handle)
		{
			// 属性を取得する
			foreach (PropertyInfo property in GetType().GetProperties())
			{
				// ImportFromContainer属性の有無を確かめる
				IEnumerable<object> attributes = property.GetCustomAttributes(typeof(ImportFromContainer), true);
				if (attributes.Any())
				{
					// DIコンテナから別オブジェクトを探し出してプロパティに代入する
					property.SetValue(this, DIContainer.Resolve(property.PropertyType));
				}
			}
			SetFontName();
		}

		/// <summary>
		/// FontName is static and set only while still null, so the culture is read once per
		/// process. Only ja-JP and zh-CN get a name; for other cultures it stays null and no font
		/// is changed.
		/// </summary>
		private static void SetFontName()
		{
			if (EnableSSTFonts && FontName == null)
			{
				if ("ja-JP" == CultureInfo.CurrentCulture.Name)
				{
					FontName = "SSTJpPro-Regular";
				}
				else if ("zh-CN" == CultureInfo.CurrentCulture.Name)
				{
					FontName = "DFHEI5-V-SONY";
				}
			}
		}

		public void ApplyFontToControl(NSControl ctrl)
		{
			if (FontName == null)
			{
				return;
			}

			nfloat fontSize = -1;
			if (ctrl.Font != null)
			{
				// The culture font is applied 2 points smaller than the current size, so a
				// 13-point control becomes 11-point; with no current font, -1 is passed.
				fontSize = ctrl.Font.PointSize - 2;
			}
			
			// If NSFont.FromFontName returns null for this name, the control keeps its font.
			if (NSFont.FromFontName(FontName, fontSize) != null)
			{
				ctrl.Font = NSFont.FromFontName(FontName, fontSize);
			}
		}

		/// <summary>
		/// Walks every descendant depth-first. Each NSControl except combo boxes gets the culture
		/// font, and the walk recurses into every subview, controls included.
		/// </summary>
		private void ApplyFont(NSView view)
		{
			if (FontName == null || view == null)
			{
				return;
			}

			foreach (var subview in view.Subviews)
			{
				if (subview.IsKindOfClass(new ObjCRuntime.Class("NSControl"))
					&& !subview.IsKindOfClass(new ObjCRuntime.Class("NSComboBox")))
				{
					ApplyFontToControl(subview as NSControl);
				}

				ApplyFont(subview);
			}
		}

		public class ImportFromContainer : Attribute
		{
		}

		public override void ViewDidLoad()
		{
			base.ViewDidLoad();
			ApplyFont(View);
		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

			if (View.Window != null)
			{
				View.Window.Title = PageTitle;
			}
			
			
		}
	}
}
