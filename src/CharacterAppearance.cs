/*
 * Turns a chosen race, gender, customization list and equipment into a model viewer XML document.
 * The race id picks a model folder name and the gender picks male or female, and together they
 * form the model file path. Positive option and choice pairs become customization elements, and
 * items whose game slot appears in the export table become slot and id elements. An unknown race,
 * or a gender other than 0 or 1, gives null instead of a document.
 */
using System.Linq;
using System.Xml.Linq;

namespace IxdaRo.Launcher;

/// <summary>
/// Внешность, выбранная в собственном создателе лаунчера, до отправки в игру.
/// </summary>
/// <param name="RaceId">Идентификатор расы.</param>
/// <param name="GenderId">0 — мужской, 1 — женский.</param>
/// <param name="Choices">Выбор настроек внешности; учитываются только положительные option и choice.</param>
/// <param name="Equipment">Предметы по слотам, попадающие в экспорт.</param>
internal sealed record CharacterAppearance(
    int RaceId,
    int GenderId,
    AppearanceChoice[] Choices,
    AppearanceItem[] Equipment)
{
    /// <summary>
    /// Several ids share one folder: 24, 25 and 26 all export as pandaren. An id missing here, such
    /// as 12, makes the export return null.
    /// </summary>
    static readonly Dictionary<int, string> Races = new()
    {
        [1] = "human", [2] = "orc", [3] = "dwarf", [4] = "nightelf", [5] = "scourge", [6] = "tauren", [7] = "gnome", [8] = "troll", [9] = "goblin",
        [10] = "bloodelf", [11] = "draenei", [22] = "worgen", [24] = "pandaren", [25] = "pandaren", [26] = "pandaren", [27] = "nightborne",
        [28] = "highmountaintauren", [29] = "voidelf", [30] = "lightforgeddraenei", [31] = "zandalaritroll", [32] = "kultiran",
        [34] = "darkirondwarf", [35] = "vulpera", [37] = "mechagnome", [52] = "dracthyr", [84] = "earthen"
    };

    // Индекс в массиве — номер слота в файле ModelViewer; слоты вне массива не экспортируются.
    static readonly int[] ExportSlots = [0, 2, 7, 5, 3, 6, 4, 8, 9, 15, 16, 14, 18];

    /// <summary>
    /// Создаёт XML ModelViewer: модель по расе и полу, настройки внешности, затем предметы.
    /// </summary>
    public XDocument? ToModelViewerFile()
    {
        if (!Races.TryGetValue(RaceId, out var race) || GenderId is not (0 or 1))
        {
            return null;
        }

        var gender = GenderId == 0 ? "male" : "female";
        // The position of the item's slot in ExportSlots becomes the exported slot. An item in
        // slot 7 is written as slot 2, and slot 1 is absent, so its item is dropped. Any item with
        // an id of 0 or below is also dropped.
        var equipment = Equipment.Select(item => new
            {
                item,
                slot = Array.IndexOf(ExportSlots, item.Slot)
            })
            .Where(entry => entry.slot >= 0 && entry.item.ItemId > 0)
            .Select(entry => new XElement("item",
                new XElement("slot", new XAttribute("value", entry.slot)),
                new XElement("id", new XAttribute("value", entry.item.ItemId))
            ));

        // For race 4 and gender 1, the model path is character/nightelf/female/nightelffemale.m2.
        return new XDocument(
            new XElement("SavedCharacter",
                new XAttribute("version", "2.0"),
                new XElement("model",
                    new XElement("file", new XAttribute("name", $"character/{race}/{gender}/{race}{gender}.m2")),
                    new XElement("CharDetails",
                        Choices.Where(choice => choice.OptionId > 0 && choice.ChoiceId > 0)
                            .Select(choice => new XElement("customization",
                                new XAttribute("id", choice.OptionId),
                                new XAttribute("value", choice.ChoiceId)))
                    )
                ),
                new XElement("equipment", equipment)
            )
        );
    }
}
