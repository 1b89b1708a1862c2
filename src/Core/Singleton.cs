using UnityEngine;

namespace Summon3D.Core
{
    /// <summary>
    /// 单例基类：第一个唤醒的实例成为 Instance 并跨场景保留，后来的重复实例销毁自己的 GameObject
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        /// <summary>
        /// Overrides must call base.Awake() first. The return only leaves this method and Destroy
        /// takes effect later, so code after base.Awake() in an override still runs on a duplicate.
        /// </summary>
        protected virtual void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Debug.Log($"[Singleton] {typeof(T).Name} 已存在，销毁重复实例");
                Destroy(gameObject);
                return;
            }

            Instance = (T)this;
            DontDestroyOnLoad(gameObject);
        }

        protected virtual void OnDestroy()
        {
            // The check keeps a destroyed duplicate from clearing the live Instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
