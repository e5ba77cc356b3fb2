/*
 * Shows a message in a UI box that slides in, reveals its text one character at a time and slides
 * out when finished. SetText must run before Start, because Start copies the message into the text
 * component. Start either finishes at once, when the completion criteria already holds, or slides
 * the box in and then lets Update type the text out with pauses at punctuation. Once all text is
 * shown, the box completes when the criteria returns true or, if there is no criteria, on a
 * pointer click. Completing clears game.dialogueActive, runs the registered callbacks and destroys
 * the object.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static drifter.Extensions;
using static drifter.RandomExtensions;

public class DialogueBox : MonoBehaviour, IPointerClickHandler
{
    private TextMeshProUGUI text;
    private Image next;
    private Image background;
    private BoxCollider2D collider;
    public Game game;
    private bool started;
    private bool complete;
    private bool skip;
    private int charactersShown = 0;
    private float delay;
    private string message;
    private int totalCharacters;
    private bool waitingForClick = false;
    private float startY;
    private float nextTick;
    /// <summary>
    /// Shared by all boxes, it cycles from 1 to 7 to pick which dialogue sound plays next.
    /// </summary>
    private static int nextDialogue = 1;

    private List<CompleteAction> onCompletes = new List<CompleteAction>();

    public delegate void CompleteAction();
    public delegate bool CompleteCriteria();

    public CompleteCriteria criteria;

    void Start()
    {
        game.dialogueActive = this;
        text = transform.Find("Text").GetComponent<TextMeshProUGUI>();
        collider = transform.GetComponent<BoxCollider2D>();
        text.text = message;
        text.maxVisibleCharacters = 0;
        background = transform.Find("Background").GetComponent<Image>();
        startY = transform.localPosition.y;
        next = transform.Find("Background").Find("Next").GetComponent<Image>();
        next.enabled = false;
        // Here the box skips its animations: callbacks run, the box is moved 300 units up and
        // destroyed in the same frame.
        if (criteria != null && criteria())
        {
            charactersShown = totalCharacters;
            complete = true;
            waitingForClick = true;
            onCompletes.ForEach(action => action());
            transform.localPosition += V3(0, 300, 0);
            game.dialogueActive = null;
            Destroy(gameObject);
        }
        else
            transform.DOLocalMoveY(startY + 300, 1).From().SetEase(Ease.InOutCubic).OnComplete(() => {
                game.PlaySound($"dialogue{nextDialogue}");
                nextDialogue++;
                if (nextDialogue > 7)
                    nextDialogue = 1;
                started = true;
            });
    }

    void Update()
    {
        // Each frame, the box and its background are sized to the text height plus 36 of padding,
        // and the collider is offset down by half that height.
        float height = text.preferredHeight + 36;
        background.rectTransform.sizeDelta = V2(800, height);
        collider.size = V2(0, height);
        collider.offset = V2(0, -height / 2);
        text.rectTransform.sizeDelta = V2(text.rectTransform.sizeDelta.x, text.preferredHeight);
        (transform as RectTransform).sizeDelta = V2(800, height);

        if (started)
            if (charactersShown < totalCharacters)
            {
                // Leftover negative delay carries over, so a long frame can reveal several
                // characters, and at most one speak sound plays per frame.
                delay -= Time.deltaTime;
                bool soundPlayed = false;
                while (delay <= 0 && charactersShown < totalCharacters)
                {
                    // show next character
                    if (!soundPlayed && !skip)
                    {
                        soundPlayed = true;
                        game.PlaySound("speak", 0.8f, 1.2f, RandFloat(1.5f, 1.9f));
                    }

                    charactersShown += 1;
                    text.maxVisibleCharacters = charactersShown;

                    // The pause is set by the character just revealed: after '.' it is 0.55 * 0.7
                    // = 0.385s, after a letter 0.045 * 0.7 = 0.0315s.
                    var c = text.text.Substring(charactersShown - 1).FirstOrDefault();
                    delay += skip ? 0.0001f : (c switch {
                        '\n' => 0.6f, '.' => 0.55f, '!' => 0.55f, '?' => 0.55f, ';' => 0.55f, ',' => 0.35f, _ => 0.045f
                    }) * 0.7f;
                }
            }

        // The criteria is polled every frame once the text is fully shown.
        if (charactersShown >= totalCharacters)
            if (criteria != null)
            {
                if (criteria())
                    Complete();
            }
            else
                waitingForClick = true;

        if (waitingForClick)
        {
            // The next marker blinks, shown for the first half of each one-second cycle.
            next.enabled = nextTick < 0.5;
            nextTick += Time.deltaTime;
            if (nextTick >= 1)
                nextTick -= 1;
        }
    }

    public void SetText(string newText)
    {
        message = newText;
        totalCharacters = message.Length;
    }

    void OnMouseDown()
    {
        charactersShown = 0;
    }

    public void OnComplete(CompleteAction action)
    {
        onCompletes.Add(action);
    }

    /// <summary>
    /// A click sets skip, so the remaining text appears almost at once; a click after the text is
    /// done completes the box when it is waiting.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        skip = true;
        if (waitingForClick && !complete)
            Complete();
    }

    private void Complete()
    {
        // Update and clicks can both reach this, so it runs only once.
        if (complete)
            return;
        complete = true;
        game.dialogueActive = null;
        transform.DOLocalMoveY(startY + 300, 1).SetEase(Ease.InCubic).OnComplete(() => Destroy(gameObject));
        onCompletes.ForEach(action => action());
    }
}
