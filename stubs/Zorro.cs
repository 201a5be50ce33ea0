// Stand-in for Zorro.Core, the game studio's shared library: singletons, assets and optional values.
namespace Zorro.Core
{
    public class Singleton<T> : UnityEngine.MonoBehaviour where T : Singleton<T>
    {
        public static T Instance => UnityEngine.Object.FindAnyObjectByType<T>();
    }

    public class SingletonAsset<T> where T : class, new()
    {
        public static T Instance { get; set; } = new T();
    }

    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable { }
}
