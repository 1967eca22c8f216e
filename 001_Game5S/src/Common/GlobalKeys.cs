using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Game5S.Models;
using Xamarin.Forms;

namespace Game5S.Common
{
    public static class GlobalKeys
    {
        public const string IsAppInfoShowedKey = "IsAppInfoShowed";
        public const string ResourceFilePath = "Game5S.Localization.AppResources";
        public const string PaginaWeb = "https://www.example.com";
        public const string EmailContacto = "info@example.com";

        /// <summary>
        /// Numbers to tap in order; 6 and 9 carry a dot, as the boards show them.
        /// </summary>
        public static readonly string[] Caracteres_pulsar =
        {
            "1", "2", "3", "4", "5", "6.", "7", "8", "9.", "10",
            "11", "12", "13", "14", "15", "16", "17", "18", "19", "20"
        };

        public static ConcurrentQueue<GamePhase> GamePhases { get; set; }
        public static List<Microcharts.Entry> Entries { get; set; }
        public static Dictionary<string, (TimeSpan, string)> Tiempos { get; set; }

        /// <summary>
        /// Labels of exercise 1, reused by exercise 2.
        /// </summary>
        public static List<Label> LabelList { get; set; }

        /// <summary>
        /// Number hidden on the exercise 6 board.
        /// </summary>
        public static string numeroPerdido { get; set; }

        public static T Apply<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }
    }
}
