using System;
using IF.Unity.Engine.Scripts;
using UnityEngine;
using UnityEngine.Events;

namespace IF.Unity.IO.Scripts
{
    /// <summary>
    /// Keeps <see cref="Value"/> in an encrypted JSON file named <see cref="FileName"/> under
    /// <see cref="Application.persistentDataPath"/>. Start loads it, or a new T when there is none yet.
    /// </summary>
    public abstract class EncryptedFileControl<T> : StrictMonoBehaviour where T : class, new()
    {
        [Serializable]
        public class FileEvent : UnityEvent<T> { }

        public FileEvent OnLoaded = new FileEvent();
        public FileEvent OnSaved = new FileEvent();

        /// <summary>Null until Start has loaded it.</summary>
        public T Value { get; private set; }

        protected abstract string FileName { get; }

        private EncryptedFileWriter Writer => new EncryptedFileWriter(Application.persistentDataPath);

        protected override void Start()
        {
            base.Start();
            Load();
        }

        protected virtual void Load()
        {
            var writer = Writer;
            try
            {
                Value = writer.Exists(FileName) ? writer.Load<T>(FileName) ?? new T() : new T();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{GetType().Name}] {FileName} could not be read ({e.Message}); starting from defaults.");
                Value = new T();
            }

            OnLoaded.Invoke(Value);
        }

        public void Save()
        {
            if (Value == null) return;
            Writer.Save(Value, FileName);
            OnSaved.Invoke(Value);
        }
    }
}
