using UnityEngine;

/// The program's start: the scene holds it beside KLauncher and KMenu.
public class SytatoBoot : MonoBehaviour
{
    void Start()
    {
        // Another copy is running: it was brought to the front, this one leaves without opening the site.
        if (!KApp.SingleInstance()) { KApp.QuitSilent(); return; }
        SytatoApi.Base = KApp.GameUrl();
        KLauncher.Instance.onPlay = () => KMenu.Instance.Boot();
        KLauncher.Instance.Open();
    }
}
