/*
 * Button type that adds nothing of its own to DefaultButton.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utils;
using Utils.Extensions;
using Debug = UnityEngine.Debug;

public class MapButton : DefaultButton
{
    
}
