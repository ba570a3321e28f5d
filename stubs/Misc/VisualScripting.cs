// Stand-in for Unity.VisualScripting: the two helpers the game calls (ComponentHolderProtocol.GetComponent, StringUtility.NullIfEmpty).
namespace Unity.VisualScripting
{
    public static class ComponentHolderProtocol
    {
        public static T GetComponent<T>(this UnityEngine.Object uo) => uo switch
        {
            UnityEngine.GameObject go => go.GetComponent<T>(),
            UnityEngine.Component c => c.GetComponent<T>(),
            _ => default
        };
    }

    public static class StringUtility
    {
        public static string NullIfEmpty(this string s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
