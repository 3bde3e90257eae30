using System;
using System.Collections.Generic;
using IF.Unity.Engine.Scripts;
using IF.Unity.UI.Input.Scripts;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IF.Unity.UI.Canvas.Scripts
{
    /// <summary>
    /// An in-world pie menu: the open ring shows one button per option on a circle around the menu's centre.
    /// Choosing an option with sub-options opens their ring; choosing a leaf runs its action, reports its key
    /// and closes the menu.
    /// </summary>
    public class RadialMenuControl : StrictMonoBehaviour, IMenu
    {
        private sealed class Option : IMenuOption
        {
            public RadialMenuControl Menu;
            public Option Parent;
            public readonly List<Option> Children = new List<Option>();
            public Sprite Icon;
            public Action OnSelected;
            public string Key { get; set; }
            public string Label { get; set; }

            public void Update(string label = null, Sprite icon = null)
            {
                Label = label ?? Label;
                Icon = icon ?? Icon;
                Menu.Refresh();
            }

            public void Remove() => Menu.RemoveOption(Key);
        }

        [Tooltip("Parent of the slice buttons; shown while the menu is open. Defaults to this object.")]
        public RectTransform Ring;

        [Tooltip("Distance of the slices from the centre, in the ring's units.")]
        public float Radius = 120f;

        private readonly List<Option> _roots = new List<Option>();
        private readonly Dictionary<string, Option> _byKey = new Dictionary<string, Option>();
        private readonly List<GameObject> _slices = new List<GameObject>();
        private Option _current;

        public bool IsOpen { get; private set; }

        /// <summary>The keys on the ring now shown (the top level, or the children of the option opened).</summary>
        public IReadOnlyList<string> VisibleKeys => (_current?.Children ?? _roots).ConvertAll(o => o.Key);

        public event Action OnOpened;
        public event Action OnClosed;
        public event Action<string> OnOptionSelected;

        public void Show(Vector3 worldPosition)
        {
            transform.position = worldPosition;
            _current = null;
            var wasOpen = IsOpen;
            IsOpen = true;
            (Ring != null ? Ring.gameObject : gameObject).SetActive(true);
            Refresh();
            if (!wasOpen)
            {
                OnOpened?.Invoke();
            }
        }

        public void Hide()
        {
            ClearSlices();
            if (Ring != null)
            {
                Ring.gameObject.SetActive(false);
            }

            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            _current = null;
            OnClosed?.Invoke();
        }

        public IMenuOption AddOption(string key, string label, Sprite icon, Action onSelected)
            => Add(null, key, label, icon, onSelected);

        public IMenuOption AddSubOption(string parentKey, string key, string label, Sprite icon, Action onSelected)
            => _byKey.TryGetValue(parentKey, out var parent) ? Add(parent, key, label, icon, onSelected) : null;

        public void RemoveOption(string key)
        {
            if (!_byKey.TryGetValue(key, out var option))
            {
                return;
            }

            (option.Parent?.Children ?? _roots).Remove(option);
            Forget(option);
            if (_current == option)
            {
                _current = null;
            }

            Refresh();
        }

        public void ClearOptions()
        {
            _roots.Clear();
            _byKey.Clear();
            _current = null;
            Refresh();
        }

        /// <summary>Chooses the option of that key, as clicking its slice does.</summary>
        public void Select(string key)
        {
            if (!IsOpen || !_byKey.TryGetValue(key, out var option))
            {
                return;
            }

            if (option.Children.Count > 0)
            {
                _current = option;
                Refresh();
                return;
            }

            option.OnSelected?.Invoke();
            OnOptionSelected?.Invoke(key);
            Hide();
        }

        private IMenuOption Add(Option parent, string key, string label, Sprite icon, Action onSelected)
        {
            if (key == null || _byKey.ContainsKey(key))
            {
                return null;
            }

            var option = new Option { Menu = this, Parent = parent, Key = key, Label = label, Icon = icon, OnSelected = onSelected };
            (parent?.Children ?? _roots).Add(option);
            _byKey[key] = option;
            Refresh();
            return option;
        }

        private void Forget(Option option)
        {
            _byKey.Remove(option.Key);
            foreach (var child in option.Children)
            {
                Forget(child);
            }
        }

        private void ClearSlices()
        {
            foreach (var slice in _slices)
            {
                Destroy(slice);
            }

            _slices.Clear();
        }

        private void Refresh()
        {
            ClearSlices();
            if (!IsOpen)
            {
                return;
            }

            var options = _current?.Children ?? _roots;
            var parent = Ring != null ? Ring.transform : transform;
            for (var i = 0; i < options.Count; i++)
            {
                var option = options[i];
                var angle = Mathf.PI * 2f * i / options.Count;
                var slice = new GameObject(option.Key, typeof(RectTransform), typeof(Image), typeof(Button));
                slice.transform.SetParent(parent, false);
                slice.transform.localPosition = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * Radius;
                slice.GetComponent<Image>().sprite = option.Icon;
                var key = option.Key;
                slice.GetComponent<Button>().onClick.AddListener(() => Select(key));
                var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                label.transform.SetParent(slice.transform, false);
                label.GetComponent<TextMeshProUGUI>().text = option.Label;
                _slices.Add(slice);
            }
        }
    }
}
