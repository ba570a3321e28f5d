// Stand-in for Unity.VisualScripting: the one helper the game calls (ComponentHolderProtocol.GetComponent).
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
}
