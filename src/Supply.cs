/*
 * Models a stack of a resource whose amount is kept between minAmount and maxAmount and shown as
 * copies of a child prefab. Each Update re-clamps the amount, adds or removes visible copies,
 * grows the collider and mass with them, scales the whole object and reports the amount to an
 * ItemHUD. On the server, touching or picking up another supply of the same resource pours its
 * amount into this one, and while attached to a holder it also listens for that holder's pickups.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class Supply : Modifiable {
    public int amount = 1;
    public int minAmount = 1;
    public int maxAmount = 100;
    public GameObject prefab;
    public string resource;
    [Header("Presentation")]
    public int maxVisibleAmount = 5;
    public float elementsScale = 1f;
    public float overalScaleExpandMin = 1f;
    public float overalScaleExpandMax = 1f;
    public bool dieIfDepleted;

    public Vector3 elementDisplacement;
    public float elementDisplacementRotation;
    public float elementHeight;

    [Header("Physics")]
    public Vector2 colliderExpand = Vector2.one;
    public float massExpand = 1f;
    public bool joinWithOthers = true;

    private Vector2 initialColliderSize;
    private float initialMass;
    private Vector3 initialScale;
    private List<GameObject> elements;
    private Item item;
    private ItemHUD itemHUD;
    private BoxCollider2D box;
    private Rigidbody2D body;

    void Start() {
        item = GetComponent<Item>();
        itemHUD = GetComponent<ItemHUD>();
        box = GetComponent<BoxCollider2D>();
        elements = new List<GameObject>();
        // The prefab itself is the first element, and since maxElements is at least 1, index 0 is
        // never destroyed.
        elements.Add(prefab);
        body = GetComponent<Rigidbody2D>();
        if(body && box) {
            initialColliderSize = box.size;
            initialMass = body.mass;
        }
        initialScale = transform.localScale;        
        if(item) {
            item.Attached.AddListener(OnAttached);
            item.Detached.AddListener(OnDetached);
        }
    }

    void Update() {
        UpdateAmount();
        if(itemHUD) {
            itemHUD.Set(amount, maxAmount);
        }
    }

    void UpdateAmount() {
        // This runs before clamping, so a supply drained to zero by Join is destroyed instead of
        // being raised back to minAmount.
        if(amount <= 0 && dieIfDepleted) {
            GetComponent<StandardObject>().Master_DeathAndDestroy();
            return;
        }
        amount = Mathf.Min(Mathf.Max(minAmount, amount), maxAmount);
        // Example: elementsScale 0.5 and amount 7 give ceil(3.5) = 4 elements. Extras are removed
        // at once, but only one copy is added per frame, up to maxVisibleAmount.
        int maxElements = (int)Mathf.Max(1, Mathf.Ceil(elementsScale*amount));
        if(amount == 0) {
            prefab.SetActive(false);
        }
        if(maxElements < elements.Count) {
            for(int i = maxElements; i < elements.Count; i++) {
                Destroy(elements[i]);
            }
            elements.RemoveRange(maxElements, elements.Count - maxElements);
        } else if(Mathf.Min(maxVisibleAmount, maxElements) > elements.Count) {
            prefab.SetActive(true);
            GameObject go = Instantiate(prefab, transform);
            elements.Add(go);
            Vector3 position = go.transform.position;
            // Copies alternate around the prefab: the second goes one elementHeight up, the third
            // one down, the fourth two up, and so on.
            position.y += elements.Count / 2 * (elements.Count % 2 == 0 ? elementHeight : -elementHeight);
            position += new Vector3(
                Random.Range(-elementDisplacement.x, elementDisplacement.x),
                Random.Range(-elementDisplacement.y, elementDisplacement.y),
                Random.Range(-elementDisplacement.z, elementDisplacement.z)
            );
            go.transform.position = position;
            go.transform.Rotate(Vector3.up, Random.Range(-elementDisplacementRotation, elementDisplacementRotation));
            if(Maths.Random(2) == 0) {
                Vector3 scale = go.transform.localScale;
                scale.x *= -1f;
                scale.z *= -1f;
                go.transform.localScale = scale;
            }
        }
        if(body && box) {
            // Example: initial size (1, 1), colliderExpand (0.2, 0.5), elementsScale 1 and 3
            // elements give a box of (1.4, 2).
            box.size = new Vector2(
                initialColliderSize.x + (elements.Count - 1) * colliderExpand.x * elementsScale,
                initialColliderSize.y + (elements.Count - 1) * colliderExpand.y * elementsScale
            );
            body.mass = initialMass + (elements.Count - 1) * elementsScale * massExpand;
        }

        // Example: minAmount 1, maxAmount 100 and amount 51 give x = 0.5, so expand limits 1 and 2
        // scale the object by 1.5.
        float x = (float)(amount - minAmount) / (float)maxAmount;
        Vector3 scaleVector = initialScale;
        scaleVector *= overalScaleExpandMin + (overalScaleExpandMax - overalScaleExpandMin) * x;
        transform.localScale = scaleVector;
    }

    void OnCollisionEnter2D(Collision2D col) {
        Join(col.gameObject);
    }

    void Join(GameObject other) {
        if(Net.IsServer && joinWithOthers) {
            if(amount > 0) {
                Supply otherSupply = other.GetComponent<Supply>();
                // Only as much as fits is moved. Example: this holds 80 of 100 and the other 30,
                // so this becomes 100 and the other drops to 10.
                if(otherSupply && amount < maxAmount && otherSupply.resource == resource) {                
                    int prevAmount = amount;
                    amount += otherSupply.amount;
                    if(amount > maxAmount) {
                        amount = maxAmount;
                    }
                    int daAmount = amount - prevAmount;
                    otherSupply.amount -= daAmount;
                }
            }
        }
    }

    void OnAttached(ItemSlot slot) {
        GostekPickup parent = slot.bone.GetComponentInParent<GostekPickup>();
        if(parent) {
            // Pickups by the holding character are routed into Join, merging matching supplies
            // into this one; OnDetached removes the same listener.
            parent.OnCanPickup.AddListener(OnParentCanPickup);
        }
    }

    void OnDetached(ItemSlot slot) {
        GostekPickup parent = slot.bone.GetComponentInParent<GostekPickup>();
        if(parent) {
            parent.OnCanPickup.RemoveListener(OnParentCanPickup);
        }
    }

    void OnParentCanPickup(GameObject itemObj) {
        Join(itemObj);
    }
}
