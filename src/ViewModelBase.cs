/*
 * Gives view models property-change notification and manages up to three point markers, each an
 * ellipse plus a caption label, drawn through a viewer-objects service. ShowWDInterpolation syncs
 * the markers to the interpolation data: present points get objects created on first need and then
 * refreshed, and absent points have theirs destroyed. HideWDInterpolation destroys them all. The
 * six fields keep the created objects between calls.
 */
using System.ComponentModel;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using System.Drawing;

namespace Rendario.Applications.Perseus.Common.ViewModels
{
    ///<summary>
    /// A base view model providing INotifyPropertyChanged interface to all view models that need it
    ///</summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

		#region WD Interpolation

		/// <summary>
		/// Used for both width and height, giving round markers 10 screen units across.
		/// </summary>
		private const int wdMarkerSize = 10;

		/// <summary>
		/// Derived view models may replace the white pen and brush set in the constructor. A new
		/// value reaches existing markers only on the next ShowWDInterpolation call.
		/// </summary>
		protected Pen WdMarkerPen { get; set; }
		protected Brush WdLabelBrush { get; set; }

		private Font WdLabelFont = new Font(FontFamily.GenericSerif, 10);

		public ViewModelBase()
		{
			WdMarkerPen = Pens.White;
			WdLabelBrush = Brushes.White;
		}

		/// <summary>
		/// A null field means that point has no viewer object. A non-null field holds an object
		/// that must later go through DestroyEllipse or DestroyLabel.
		/// </summary>
		private IEllipseViewerObject ellipse_WD1;
		private IEllipseViewerObject ellipse_WD2;
		private IEllipseViewerObject ellipse_WD3;
		private ILabelViewerObject label_WD1;
		private ILabelViewerObject label_WD2;
		private ILabelViewerObject label_WD3;

		/// <summary>
		/// A null interpolationData makes every ?. test null, so all three points are torn down
		/// just as HideWDInterpolation does.
		/// </summary>
		protected void ShowWDInterpolation(IViewerObjectsService viewerObjectsService, IWdInterpolationData interpolationData, ILayer parentLayer)
		{
			if (interpolationData?.Point1Position != null)
			{
				// Objects are created once and then reused, with only their properties rewritten,
				// so repeated calls add nothing to the layer. An existing object stays on the
				// layer it was created on, even if a later call passes another parentLayer.
				if (ellipse_WD1 == null)
				{
					ellipse_WD1 = viewerObjectsService.CreateEllipse(parentLayer);
				}
				ellipse_WD1.Position = interpolationData.Point1Position.Value;
				ellipse_WD1.Pen = WdMarkerPen;
				ellipse_WD1.ScreenWidth = wdMarkerSize;
				ellipse_WD1.ScreenHeight = wdMarkerSize;
				ellipse_WD1.Visible = true;
				ellipse_WD1.StickWithParent = false;

				if (label_WD1 == null)
				{
					label_WD1 = viewerObjectsService.CreateLabel(parentLayer);
				}
				label_WD1.Position = interpolationData.Point1Position.Value;
				// The label shares the marker's position and is offset 5 screen units along Y.
				label_WD1.ScreenDisplacement = new Point(0, 5);
				label_WD1.Font = WdLabelFont;
				label_WD1.Brush = WdLabelBrush;
				label_WD1.Text = "WD Point 1";
				label_WD1.Visible = true;
				label_WD1.StickWithParent = false;
			}
			else
			{
				// Clearing the fields lets a later call with this point present create fresh
				// objects.
				if (ellipse_WD1 != null)
				{
					viewerObjectsService.DestroyEllipse(ellipse_WD1);
					ellipse_WD1 = null;
				}

				if (label_WD1 != null)
				{
					viewerObjectsService.DestroyLabel(label_WD1);
					label_WD1 = null;
				}
			}

			// Each point is handled independently. For example, data with only Point2Position
			// shows one marker captioned "WD Point 2".
			if (interpolationData?.Point2Position != null)
			{
				if (ellipse_WD2 == null)
				{
					ellipse_WD2 = viewerObjectsService.CreateEllipse(parentLayer);
				}
				ellipse_WD2.Position = interpolationData.Point2Position.Value;
				ellipse_WD2.Pen = WdMarkerPen;
				ellipse_WD2.ScreenWidth = wdMarkerSize;
				ellipse_WD2.ScreenHeight = wdMarkerSize;
				ellipse_WD2.Visible = true;
				ellipse_WD2.StickWithParent = false;

				if (label_WD2 == null)
				{
					label_WD2 = viewerObjectsService.CreateLabel(parentLayer);
				}
				label_WD2.Position = interpolationData.Point2Position.Value;
				label_WD2.ScreenDisplacement = new Point(0, 5);
				label_WD2.Font = WdLabelFont;
				label_WD2.Brush = WdLabelBrush;
				label_WD2.Text = "WD Point 2";
				label_WD2.Visible = true;
				label_WD2.StickWithParent = false;
			}
			else
			{
				if (ellipse_WD2 != null)
				{
					viewerObjectsService.DestroyEllipse(ellipse_WD2);
					ellipse_WD2 = null;
				}

				if (label_WD2 != null)
				{
					viewerObjectsService.DestroyLabel(label_WD2);
					label_WD2 = null;
				}
			}

			if (interpolationData?.Point3Position != null)
			{
				if (ellipse_WD3 == null)
				{
					ellipse_WD3 = viewerObjectsService.CreateEllipse(parentLayer);
				}
				ellipse_WD3.Position = interpolationData.Point3Position.Value;
				ellipse_WD3.Pen = WdMarkerPen;
				ellipse_WD3.ScreenWidth = wdMarkerSize;
				ellipse_WD3.ScreenHeight = wdMarkerSize;
				ellipse_WD3.Visible = true;
				ellipse_WD3.StickWithParent = false;

				if (label_WD3 == null)
				{
					label_WD3 = viewerObjectsService.CreateLabel(parentLayer);
				}
				label_WD3.Position = interpolationData.Point3Position.Value;
				label_WD3.ScreenDisplacement = new Point(0, 5);
				label_WD3.Font = WdLabelFont;
				label_WD3.Brush = WdLabelBrush;
				label_WD3.Text = "WD Point 3";
				label_WD3.Visible = true;
				label_WD3.StickWithParent = false;
			}
			else
			{
				if (ellipse_WD3 != null)
				{
					viewerObjectsService.DestroyEllipse(ellipse_WD3);
					ellipse_WD3 = null;
				}

				if (label_WD3 != null)
				{
					viewerObjectsService.DestroyLabel(label_WD3);
					label_WD3 = null;
				}
			}
		}

		/// <summary>
		/// A second call does nothing, since all fields are null by then.
		/// </summary>
		protected void HideWDInterpolation(IViewerObjectsService viewerObjectsService)
		{
			if (ellipse_WD1 != null)
			{
				viewerObjectsService.DestroyEllipse(ellipse_WD1);
				ellipse_WD1 = null;
			}

			if (label_WD1 != null)
			{
				viewerObjectsService.DestroyLabel(label_WD1);
				label_WD1 = null;
			}

			if (ellipse_WD2 != null)
			{
				viewerObjectsService.DestroyEllipse(ellipse_WD2);
				ellipse_WD2 = null;
			}

			if (label_WD2 != null)
			{
				viewerObjectsService.DestroyLabel(label_WD2);
				label_WD2 = null;
			}

			if (ellipse_WD3 != null)
			{
				viewerObjectsService.DestroyEllipse(ellipse_WD3);
				ellipse_WD3 = null;
			}

			if (label_WD3 != null)
			{
				viewerObjectsService.DestroyLabel(label_WD3);
				label_WD3 = null;
			}
		}
		#endregion
	}
}
