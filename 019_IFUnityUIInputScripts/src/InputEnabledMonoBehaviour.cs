using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IF.Unity.UI.Input.Scripts
{
	/// <summary>
	/// This MonoBehaviour responds to input system inputs. A cleaner approach
	/// is to attach action handlers to input action references. The even system OnX
	/// interfaces sadly don't allow us to easily disable OnX calls.
	/// </summary>
	public abstract class InputEnabledMonoBehaviour : StrictMonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerDownHandler
	{
		/// <summary>
		/// Pointer handlers do nothing unless this is set; the Fire methods work either way.
		/// </summary>
		public bool EnablePointerEvents;

		/// <summary>
		/// Defaults to false; this class never reads it.
		/// </summary>
		protected virtual bool ReleaseAfterSelect { get; } = false;

		public virtual void OnHover()
		{
		}

		public virtual void OnHoverOff()
		{
		}

		public virtual void OnTap()
		{
		}

		public virtual void OnSelect()
		{
		}

		public virtual void OnUnselect()
		{
		}

		public virtual void OnShowOptions()
		{
		}

		public virtual void OnPrevious()
		{
		}

		public virtual void OnNext()
		{
		}

		/// <summary>
		/// Calls OnHoverOff before deactivating so hover state ends while the object is still
		/// active.
		/// </summary>
		public void Hide()
		{
			OnHoverOff();
			base.gameObject.SetActive(false);
		}

		public void Show()
		{
			base.gameObject.SetActive(true);
		}

		public void FireHover()
		{
			OnHover();
		}

		public void FireHoverOff()
		{
			OnHoverOff();
		}

		public void FireTap()
		{
			OnTap();
		}

		public void FireSelect()
		{
			OnSelect();
		}

		public void FireUnselect()
		{
			OnUnselect();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (EnablePointerEvents)
			{
				FireHover();
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (EnablePointerEvents)
			{
				FireHoverOff();
			}
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			// Pointer down maps to select, not tap.
			if (EnablePointerEvents)
			{
				FireSelect();
			}
		}
	}
}
