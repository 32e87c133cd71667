/*
 * Links a scene object to an Item and exposes that item's container, or null when no item is set.
 */
using UnityEngine;

public class RenderedItem : MonoBehaviour, Container_Provider
{
    public Item item;
    public AfterBodyUpdate afterBodyUpdate;
    [HideInInspector] public PControllerManager pControllerManager;



    public ItemContainer container => item?.container;
    public delegate void AfterBodyUpdate();
}
