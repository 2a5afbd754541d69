// Stand-in for Valheim's Interactable and Hoverable interfaces (what a player can use and what shows hover text).
public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
