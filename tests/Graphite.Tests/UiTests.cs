using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class UiTests
    {
        static RectTransform Canvas()
        {
            var go = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            new GameObject("EventSystem", typeof(EventSystem));
            return (RectTransform)go.transform;
        }

        static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        [Fact]
        public void PressingAButtonByNameRunsItsOnClick()
        {
            EngineLoop.Reset();
            var canvas = Canvas();
            int clicks = 0;
            foreach (var n in new[] { "play", "options" })
                Child("Button " + n, canvas).AddComponent<Button>().onClick.AddListener(() => clicks += n == "play" ? 1 : 100);

            // as MenuPilot.Click finds and presses them
            Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(x => x.name == "Button play").onClick.Invoke();
            Assert.Equal(1, clicks);

            // a submit goes through only while the CanvasGroups above let it
            canvas.gameObject.AddComponent<CanvasGroup>().interactable = false;
            var options = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).First(x => x.name == "Button options");
            options.OnSubmit(new BaseEventData());
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void InputFieldKeepsWhatItsLimitAndValidatorAllowAndEndsOnEnter()
        {
            EngineLoop.Reset();
            var field = Child("Input name", Canvas()).AddComponent<InputField>();
            field.textComponent = Child("Text", field.transform).AddComponent<Text>();
            field.characterLimit = 5;
            field.onValidateInput += (text, index, c) => char.IsLetter(c) ? char.ToLowerInvariant(c) : '\0';
            var ended = new List<string>();
            field.onEndEdit.AddListener(ended.Add);

            field.ActivateInputField();
            Assert.True(field.isFocused);
            Assert.Same(field.gameObject, EventSystem.current.currentSelectedGameObject);
            Keyboard.current.Type("Ab1c_D!EFG");
            Assert.Equal("abcde", field.text);
            Assert.Empty(ended);

            Keyboard.current.enterKey.Set(true);
            EngineLoop.RunFrame(1f / 60f);
            Keyboard.current.enterKey.Set(false);
            EngineLoop.RunFrame(1f / 60f);
            Assert.Equal(new[] { "abcde" }, ended);
            Assert.False(field.isFocused);
            Keyboard.current.Type("xyz");
            Assert.Equal("abcde", field.textComponent.text);
        }

        sealed class JumpProbe : MonoBehaviour
        {
            public readonly List<int> Frames = new List<int>();
            void Update() { if (GInput.JumpPressed) Frames.Add(Time.frameCount); }
        }

        [Fact]
        public void GInputReportsAKeyPressedForExactlyTheFrameItWentDown()
        {
            EngineLoop.Reset();
            GInput.Enabled = true;                   // a game booted before may have left play input off
            var probe = new GameObject("probe").AddComponent<JumpProbe>();
            EngineLoop.RunFrame(1f / 60f);
            Keyboard.current.spaceKey.Set(true);
            Assert.False(GInput.JumpPressed);        // not before the next frame
            int pressFrame = Time.frameCount + 1;
            for (int i = 0; i < 3; i++) EngineLoop.RunFrame(1f / 60f);
            Assert.True(Keyboard.current.spaceKey.isPressed);
            Keyboard.current.spaceKey.Set(false);
            EngineLoop.RunFrame(1f / 60f);
            Assert.Equal(new[] { pressFrame }, probe.Frames);
        }
    
        sealed class Sheet : Graphite.UI.SketchUIBehaviour
        {
            public Text label;
            public Button arrow;

            void Awake()
            {
                InitKit();
                var c = CreateCanvas("Sheet Canvas", 1);
                label = Label(c, "top right", 30, TextAnchor.MiddleRight, Vector2.one, Vector2.one, new Vector2(-20f, -10f), new Vector2(200f, 50f));
                arrow = ArrowButton(c, ">", new Vector2(100f, 0f), () => { });
            }
        }

        [Fact]
        public void SketchLabelAndButtonSitWhereTheirAnchorsPutThem()
        {
            EngineLoop.Reset();
            var sheet = new GameObject("sheet").AddComponent<Sheet>();
            var corners = new Vector3[4];
            sheet.label.rectTransform.GetWorldCorners(corners);
            Assert.Equal(new Vector3(1700f, 1020f, 0f), corners[0]);      // bottom-left
            Assert.Equal(new Vector3(1900f, 1070f, 0f), corners[2]);      // top-right, 20 and 10 in from the screen's corner
            ((RectTransform)sheet.arrow.transform).GetWorldCorners(corners);
            Assert.Equal(new Vector3(1032f, 512f, 0f), corners[0]);       // 100 right of the centre, 56 square
            Assert.Equal(new Vector3(1088f, 568f, 0f), corners[2]);
        }
    }
}
