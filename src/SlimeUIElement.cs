/*
 * Ties one button to a slime's price and its purchase flag in PlayerPrefs. The constructor fills
 * the Icon and Label children and hooks the click and the DeleteButton, and SetDisplay refreshes
 * the price and badges from the credits. A click runs whichever handler the Add...Action methods
 * last set for the slime's state, so that handler must be set before the click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One entry of the slime list: its button shows the icon, the label and the price, and runs the
/// select, available or locked action by the slime's state.
/// </summary>
public class SlimeUIElement {
    public readonly string name;
    public readonly int cost;
    public readonly Texture2D texture;

    GameObject buttonObject;
    Action selectAction, lockedAction, availableAction, deleteAction;
    bool isAvailable;

    public SlimeUIElement(string name, GameObject buttonObject, Texture2D icon, int cost, string label) {
        this.name = name;
        this.cost = cost;
        this.buttonObject = buttonObject;
        texture = icon;
        buttonObject.name = name;
        GameUtils.FindDeepChild(buttonObject, "Icon").GetComponent<RawImage>().texture = icon;
        GameUtils.FindDeepChild(buttonObject, "Label").GetComponent<Text>().text = label;
        buttonObject.GetComponent<Button>().onClick.AddListener(OnClick);
        // deleteAction is read when the button is clicked, so AddDeleteAction may be called after
        // the constructor.
        GameUtils.FindDeepChild(buttonObject, "DeleteButton").GetComponent<Button>().onClick.AddListener(() => deleteAction());
    }

    string PurchaseKey {
        get { return "Purchased_" + name; }
    }

    public bool IsPurchased {
        // A cost of 0 counts as purchased with nothing saved; otherwise the saved flag must be
        // exactly 1.
        get { return cost == 0 || PlayerPrefs.GetInt(PurchaseKey, 0) == 1; }
    }

    public bool IsAvailable(int credits) {
        // Example: a cost of 300 needs at least 300 credits, and a purchased slime is never
        // available at any credits.
        return !IsPurchased && credits >= cost;
    }

    public void Purchase() {
        PlayerPrefs.SetInt(PurchaseKey, 1);
    }

    public void Use() {
        PlayerPrefs.SetInt("UseCount_" + name, PlayerPrefs.GetInt("UseCount_" + name, 0) + 1);
    }

    public void SetDisplay(int credits) {
        isAvailable = IsAvailable(credits);
        bool isPurchased = IsPurchased;
        GameUtils.FindDeepChild(buttonObject, "PriceText").GetComponent<Text>().text = isPurchased ? string.Empty : Slimer.FormatCredit(cost);
        // There are three states: purchased shows no price and no badge, affordable shows the
        // price and AvailableBadge, and any other shows the price and LockedBadge.
        GameUtils.FindDeepChild(buttonObject, "LockedBadge").SetActive(!isPurchased && !isAvailable);
        GameUtils.FindDeepChild(buttonObject, "AvailableBadge").SetActive(isAvailable);
    }

    public void SetDeletionAllowed(bool isAllowed) {
        GameUtils.FindDeepChild(buttonObject, "DeleteButton").SetActive(isAllowed);
    }

    public void AddSelectAction(Action action) {
        selectAction = action;
    }

    public void AddLockedAction(Action action) {
        lockedAction = action;
    }

    public void AddAvailableAction(Action action) {
        availableAction = action;
    }

    public void AddDeleteAction(Action action) {
        deleteAction = action;
    }

    void OnClick() {
        // The purchase is read live, but availability is the value cached by the last SetDisplay,
        // so credits changed since then count only after the next SetDisplay.
        if (IsPurchased) {
            selectAction();
        } else if (isAvailable) {
            availableAction();
        } else {
            lockedAction();
        }
    }
}
