/*
 * Loads the plug-ins, steps three frames through MonoBehaviour.RunFrame, then prints the
 * chainloader's startup-complete line.
 */
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Loader.Load();
            for (int frame = 0; frame < 3; frame++)
            {
                MonoBehaviour.RunFrame();
            }
            System.Console.WriteLine("[Info   :   BepInEx] Chainloader startup complete");
        }
    }
}
