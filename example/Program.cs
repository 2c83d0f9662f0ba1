/*
 * Runs the example host: starts the plug-in, opens the Installed Mods tab, prints the texts the
 * page shows for each mod in turn, and quits.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start(AppContext.BaseDirectory);
            Host.OpenInstalledMods();
            Transform page = Host.Window.transform.Find("details/content-modsettings");
            Transform nav = page.Find("modsettings-nav/modsettings-nav-scroll/viewport/content");
            for (int i = 0; i < nav.childCount; i++)
            {
                nav.GetChild(i).GetComponent<Button>().onClick.Invoke();
                EngineLoop.Step();
                Console.WriteLine("---- page shown:");
                foreach (Text text in page.GetComponentsInChildren<Text>())
                    if (text.text.Length > 0) Console.WriteLine("  " + text.text);
            }
            EngineLoop.Quit();
            Host.Manager.transform.gameObject.SetActive(false);
        }
    }
}
