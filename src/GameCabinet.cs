namespace IxdaRo.Launcher;

/// Полный кабинет сайта: линковка, личность и видимые персонажи без пароля.
internal sealed record GameCabinet(bool Enabled, bool Linked, GameIdentity? Account, GameCharacter[] Characters, string Message);
