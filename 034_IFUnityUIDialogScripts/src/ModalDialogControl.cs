using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;

using IF.Unity.Engine.Scripts;
using IF.Unity.Threading.Reactive.Scripts;
using IF.Unity.Threading.Tasks.Scripts;

namespace IF.Unity.UI.Dialog.Scripts
{
    /// <summary>
    /// Behaviour for a dialog that focuses the user's attention on a specific part of the experience (e.g., Leaderboards).
    /// </summary>
    public class ModalDialogControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        [Serializable]
        public class DataRefreshedEvent : UnityEvent
        {
        }

        [Serializable]
        public class ModalDialogOpenEvent : UnityEvent
        {
        }

        [Serializable]
        public class ModalDialogToggleEvent : UnityEvent
        {
        }

        [Serializable]
        public class ModalDialogCloseEvent : UnityEvent
        {
        }

        /// <summary>
        /// A BehaviorSubject replays its value to new subscribers, so OnDataRefreshed fires on
        /// subscribe in Awake as well as from Refresh.
        /// </summary>
        private readonly BehaviorSubject<Noop> _dataRefreshed = new BehaviorSubject<Noop>(Noop.Instance);
        private readonly Subject<Noop> _dialogOpened = new Subject<Noop>();
        private readonly Subject<Noop> _dialogToggled = new Subject<Noop>();
        private readonly Subject<Noop> _dialogClosed = new Subject<Noop>();

        private static readonly Subject<Noop> _currentDialogOpened = new Subject<Noop>();
        private static readonly Subject<Noop> _currentDialogClosed = new Subject<Noop>();

        public string DefaultTitle = "Modal dialog";
        public bool DefaultOpen;
        public bool DefaultLoading;
        public Text? Title;
        public GameObject? LoadingIndicator;
        public GameObject? DialogPanel;

        /// <summary>
        /// If true, opening this dialog closes any other currently-open modal,
        /// so only one modal is visible at a time. Default false lets modals coexist on screen.
        /// </summary>
        public bool Exclusive;

        /// <summary>
        /// Action maps that open the dialog. Listed here as input action references instead of being plucked from
        /// the UI.Player InputActionAsset so that the dialog can be opened from a Unity event system component.
        /// </summary>
        public List<InputActionReference> OpenActions = new List<InputActionReference>();

        /// <summary>
        /// Action maps that toggle the dialog opened and closed state. Listed here as input action references instead of being plucked from
        /// the UI.Player InputActionAsset so that the dialog can be opened from a Unity event system component.
        /// </summary>
        public List<InputActionReference> ToggleActions = new List<InputActionReference>();

        /// <summary>
        /// Action maps that close the dialog. Listed here as input action references instead of being plucked from
        /// the UI.Player InputActionAsset so that the dialog can be closed from a Unity event system component.
        /// </summary>
        public List<InputActionReference> CloseActions = new List<InputActionReference>();

        public ModalDialogOpenEvent OnDataRefreshed = new ModalDialogOpenEvent();
        public ModalDialogOpenEvent OnDialogOpened = new ModalDialogOpenEvent();
        public ModalDialogToggleEvent OnDialogToggled = new ModalDialogToggleEvent();
        public ModalDialogCloseEvent OnDialogClosed = new ModalDialogCloseEvent();

        public bool IsOpen
        {
            get
            {
                return this._isOpen;
            }
            set
            {
                if (this._isOpen == value)
                {
                    return;
                }

                this._isOpen = value;
                // DialogPanel must be assigned; the null-forgiving operator means a missing panel
                // throws here.
                this.DialogPanel!.SetActive(this._isOpen);

                if (this._isOpen)
                {
                    // The last dialog opened becomes current; exclusive dialogs use it in Update
                    // to close others.
                    CurrentDialog = this;
                    this._dialogOpened.OnNext(Noop.Instance);
                }
                else
                {
                    // Only clears the static when this dialog is the current one, so closing an
                    // older dialog leaves a newer one current.
                    if (CurrentDialog == this)
                    {
                        CurrentDialog = null;
                    }

                    this._dialogClosed.OnNext(Noop.Instance);
                }
            }
        }

        public bool IsLoading
        {
            get
            {
                return this._isLoading;
            }
            set
            {
                if (this._isLoading == value)
                {
                    return;
                }

                this._isLoading = value;

                if (this._isLoading)
                {
                    this.LoadingIndicator!.SetActive(true);
                }
                else
                {
                    // Introduce a timer, since realistically the data loading doesn't just take 1-2 frames.
                    Observable.Timer(TimeSpan.FromSeconds(1))
                        .Subscribe(_ =>
                        {
                            // The timer fires off the main thread; Unity objects may only be
                            // touched on it, so the change is posted there.
                            this._uiThreadRunner.Execute(() =>
                            {
                                // If loading started again within the second, the indicator stays
                                // up.
                                if (!this._isLoading) // Ensure that nothing has changed in the interim.
                                {
                                    this.LoadingIndicator!.SetActive(false);
                                }
                            });
                        })
                        .DisposeWith(this);
                }
            }
        }

        private UIThreadRunner? _uiThreadRunner;
        private bool _isOpen;
        private bool _isLoading;

        public IObservable<Noop> DataRefreshed => this._dataRefreshed;
        public IObservable<Noop> DialogOpened => this._dialogOpened;
        public IObservable<Noop> DialogToggled => this._dialogToggled;
        public IObservable<Noop> DialogClosed => this._dialogClosed;

        public static ModalDialogControl? CurrentDialog { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            // Auto-dispose every Subject when this StrictMonoBehaviour is destroyed, so
            // subscribers hooked up by an importing app don't have to track lifetimes.
            this._dataRefreshed.DisposeWith(this);
            this._dialogOpened.DisposeWith(this);
            this._dialogToggled.DisposeWith(this);
            this._dialogClosed.DisposeWith(this);

            // Made once, before the first OnEnable applies DefaultOpen, and disposed with the
            // object, so each Unity event fires once per change.
            this._dataRefreshed.Subscribe(_ => this.OnDataRefreshed.Invoke()).DisposeWith(this);
            this._dialogOpened.Subscribe(_ => this.OnDialogOpened.Invoke()).DisposeWith(this);
            this._dialogToggled.Subscribe(_ => this.OnDialogToggled.Invoke()).DisposeWith(this);
            this._dialogClosed.Subscribe(_ => this.OnDialogClosed.Invoke()).DisposeWith(this);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            this.Title!.text = this.DefaultTitle;
            // The defaults are re-applied on every enable, so a dialog opened before being
            // disabled comes back in its default state.
            this.IsOpen = this.DefaultOpen;
            this.IsLoading = this.DefaultLoading;

            this._uiThreadRunner = this.GetSingleInstanceComponent<UIThreadRunner>(true, true);

            this.OpenActions.ForEach(ta =>
            {
                // The whole action map is enabled so the action can fire even if nothing else
                // enabled it.
                ta.action.actionMap!.Enable();
                ta.action!.performed -= this.OnDialogOpen;
                ta.action!.performed += this.OnDialogOpen;
            });
            this.ToggleActions.ForEach(ta =>
            {
                ta.action.actionMap!.Enable();
                ta.action!.performed -= this.OnDialogToggle;
                ta.action!.performed += this.OnDialogToggle;
            });
            this.CloseActions.ForEach(ta =>
            {
                ta.action.actionMap!.Enable();
                ta.action!.performed -= this.OnDialogClose;
                ta.action!.performed += this.OnDialogClose;
            });

            // Fires a refresh each time the dialog is enabled.
            this.Refresh();
        }

        public virtual void Open()
        {
            this.IsOpen = true;
        }

        public virtual void Close()
        {
            this.IsOpen = false;
        }

        public virtual void Refresh()
        {
            this._dataRefreshed.OnNext(Noop.Instance);
        }

        public virtual void Update()
        {
            // If this dialog is (still!) open, but it's "exclusive" and a different dialog
            // just opened, close this one. Cheaper to do by polling than to cross-call every
            // other dialog's OnDialogOpen handler from here.
            if (this.IsOpen
                && CurrentDialog != null
                && CurrentDialog != this
                && CurrentDialog.Exclusive)
            {
                this.IsOpen = false;
            }
        }

        protected override void OnDestroy()
        {
            // Handlers are removed on destroy only, so disabled dialogs still respond to their
            // input actions.
            this.OpenActions.ForEach(ta => ta.action!.performed -= this.OnDialogOpen);
            this.ToggleActions.ForEach(ta => ta.action!.performed -= this.OnDialogToggle);
            this.CloseActions.ForEach(ta => ta.action!.performed -= this.OnDialogClose);

            base.OnDestroy();
        }

        private void OnDialogOpen(InputAction.CallbackContext obj)
        {
            this.IsOpen = true;
        }

        private void OnDialogToggle(InputAction.CallbackContext obj)
        {
            this.IsOpen = !this.IsOpen;
            this._dialogToggled.OnNext(Noop.Instance);
        }

        private void OnDialogClose(InputAction.CallbackContext obj)
        {
            this.IsOpen = false;
        }
    }
}
