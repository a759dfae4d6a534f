// Stand-in for Valheim's Sign: a built sign whose text lives in its ZDO, so every peer reads the same.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sign : MonoBehaviour
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_text, text);
    }
}
