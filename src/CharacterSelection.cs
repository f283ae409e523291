/*
 * Option-choice and slot-item pairs that CharacterAppearance filters and exports.
 */
namespace IxdaRo.Launcher;

internal sealed record AppearanceChoice(int OptionId, int ChoiceId);

internal sealed record AppearanceItem(int Slot, int ItemId);
