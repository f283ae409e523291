/*
 * Immutable records that turn raw account data into the Russian display strings a launcher view
 * binds to: a character's position, presence, level line and play time, and a vector icon for each
 * community role code. Every computed property is worked out again on each read, so Render calls
 * the portrait lookup anew every time it is accessed.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher
{
    internal sealed record GameIdentity(string Email);

    internal sealed record GameCharacter(
        string Guid,
        string Name,
        string Race,
        string Class,
        int Level,
        long? PlayedSeconds,
        string Location,
        bool Online)
    {
        public BitmapSource? Render => CharacterPortrait.Load(Guid);
        /// <summary>
        /// A blank or whitespace Location reads as location unknown; otherwise an online character
        /// shows it as the saved zone and an offline one as where they last logged out.
        /// </summary>
        public string Position => string.IsNullOrWhiteSpace(Location) ? "Местоположение неизвестно" : (Online ? $"Сохранённая зона · {Location}" : $"Последний выход · {Location}");
        public string Presence => Online ? "В ИГРЕ" : "НЕ В СЕТИ";
        public string Details => $"{Race} · {Class} · {Level} ур.";
        /// <summary>
        /// Integer division on the nullable long: 3725 seconds gives 1 h (3725 / 3600) and 2 min
        /// (62 % 60). Anything under 60, including zero, reads as less than a minute, and null
        /// shows a dash.
        /// </summary>
        public string PlayTime => PlayedSeconds is null ? "Время в игре: —" : PlayedSeconds >= 60 ? $"В игре {PlayedSeconds / 3600} ч {PlayedSeconds / 60 % 60} мин" : "В игре меньше минуты";
    }

    internal sealed record PortalRole(string Code, string Name)
    {
        /// <summary>
        /// Values are WPF path markup (M move, L line, Q quadratic curve, A arc, Z close) with
        /// coordinates between 0 and 20. Codes match case-sensitively, and any code not listed
        /// falls back to the final default path.
        /// </summary>
        public string Icon => Code switch
        {
            "TRAVELER" => "M 2,7 L 10,2 18,7 16,16 10,19 4,16 Z M 2,7 L 18,7 10,19 Z M 10,2 L 4,16 16,16 Z",
            "ALPHA_TESTER" => "M 3,17 L 10,3 17,17 M 6,12 L 14,12",
            "SERVER_BOOSTER" => "M 4,12 L 10,6 16,12 M 4,17 L 10,11 16,17",
            "TAVERN_WORKER" => "M 3,7 L 17,7 15,17 5,17 Z M 6,4 L 14,4 M 7,10 L 13,10",
            "BOUNCER" => "M 4,3 L 14,3 14,17 4,17 Z M 14,6 L 18,6 18,12 14,12 M 7,6 L 7,14 M 11,6 L 11,14",
            "OVERSEER" => "M 2,10 Q 10,0 18,10 Q 10,20 2,10 Z M 13,10 A 3,3 0 1 0 7,10 A 3,3 0 1 0 13,10",
            "BUREAUCRAT" => "M 4,3 L 16,3 16,17 4,17 Z M 7,7 L 13,7 M 7,10 L 13,10 M 7,13 L 11,13",
            "EVENT_MASTER" => "M 15,8 A 5,5 0 1 0 5,8 A 5,5 0 1 0 15,8 M 7,13 L 5,17 15,17 13,13",
            "LOCATION_STEWARD" => "M 2,5 L 6,10 10,3 14,10 18,5 16,16 4,16 Z",
            "BANKER" => "M 2,7 L 10,2 18,7 Z M 5,9 L 5,15 M 10,9 L 10,15 M 15,9 L 15,15 M 2,17 L 18,17",
            "LOREMASTER" => "M 10,5 Q 7,2 2,4 L 2,15 Q 7,13 10,17 Q 13,13 18,15 L 18,4 Q 13,2 10,5 L 10,17",
            "DISCORD_KEEPER" => "M 4,16 L 16,4 17,3 17,7 7,17 M 4,12 L 8,16 M 3,17 L 5,19",
            "INQUISITOR" => "M 3,3 L 17,17 M 17,3 L 3,17 M 3,3 L 3,7 M 17,3 L 17,7 M 3,13 L 7,17 M 13,17 L 17,13",
            "KEEPER_OF_KNOWLEDGE" => "M 5,17 L 6,5 10,2 14,5 15,17 Z M 8,7 L 12,7 M 9,10 L 11,10 M 8,13 L 12,13",
            "CHIEF_ACCOUNTANT" => "M 17,10 A 7,7 0 1 0 3,10 A 7,7 0 1 0 17,10 M 10,5 L 10,15 M 13,7 L 8,7 8,10 12,10 12,13 7,13",
            "EVENT_KAPELLMEISTER" => "M 8,15 L 8,5 16,3 16,13 M 8,15 Q 2,12 3,17 Q 6,20 8,15 M 16,13 Q 10,10 11,15 Q 14,18 16,13",
            "SPIDER_GUARD" => "M 10,4 L 13,8 13,13 10,17 7,13 7,8 Z M 7,8 L 4,6 3,3 M 7,11 L 3,10 2,7 M 7,13 L 3,14 2,17 M 13,8 L 16,6 17,3 M 13,11 L 17,10 18,7 M 13,13 L 17,14 18,17",
            "BLACK_WARLOCK" => "M 10,2 Q 18,8 15,14 Q 10,20 5,14 Q 3,10 8,6 Q 7,11 10,12 Q 13,9 10,2 Z",
            "KEEPER_OF_TAVERN" => "M 7,3 L 13,3 16,7 10,11 4,7 Z M 16,12 A 6,6 0 1 1 4,12",
            _ => "M 10,2 L 18,6 16,14 10,18 4,14 2,6 Z M 10,6 L 10,14 M 6,10 L 14,10"
        };
    }
}
