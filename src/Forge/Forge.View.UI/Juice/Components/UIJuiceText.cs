/*
 * Animates a TextMeshPro label in one of several modes: typewriter with optional cursor,
 * per-character fade or scale-in, looping vertical wave, looping rainbow tint, a number counter,
 * and a pulsing badge. _fullText holds the target string. Play first stops any running animation,
 * then starts a coroutine or tween that writes to the text or edits mesh vertices directly. Stop
 * kills the coroutine and every tween targeted at this component, then calls ForceMeshUpdate,
 * which rebuilds the mesh and discards per-vertex edits. Finite animations call InvokeComplete
 * when they finish. The wave and rainbow loops end only when stopped, when the component is
 * disabled, or when the animation type changes.
 */
using UnityEngine;
using TMPro;
using DG.Tweening;
using System;
using System.Collections;
using Forge.Core.Audio;
using Forge.Core.Enums;

namespace Forge.View.UI.Juice
{
    [AddComponentMenu("UI/Juice/Juice Text")]
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class UIJuiceText : UIJuiceBase
    {
        /// <summary>
        /// When true, enabling the object replays the selected animation. With TextAnimation.None
        /// nothing plays.
        /// </summary>
        [SerializeField] private bool _playOnEnable = true;
        
        [Header("═══════════════════════════════════════")]
        [Header("          ANIMATION TYPE")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private TextAnimation _animation = TextAnimation.None;
        
        [Header("═══════════════════════════════════════")]
        [Header("           TYPEWRITER")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private float _charactersPerSecond = 30f;
        /// <summary>
        /// Appended after the typed text on each typewriter step. It disappears once typing
        /// finishes, because the final step assigns _fullText alone.
        /// </summary>
        [SerializeField] private string _cursorChar = "|";
        /// <summary>
        /// When set, a complete rich-text tag is written in one step with no delay, so tags never
        /// appear half-typed.
        /// </summary>
        [SerializeField] private bool _supportRichText = true;
        
        [Header("═══════════════════════════════════════")]
        [Header("         NUMBER COUNTER")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private float _counterDuration = 1f;
        /// <summary>
        /// A standard .NET numeric format for AnimateNumber. "N0" shows no decimal places and
        /// includes the culture's group separators.
        /// </summary>
        [SerializeField] private string _numberFormat = "N0";
        [SerializeField] private Ease _counterEase = Ease.OutQuad;
        
        [Header("═══════════════════════════════════════")]
        [Header("          WAVE EFFECT")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private float _waveAmplitude = 5f;
        [SerializeField] private float _waveFrequency = 2f;
        [SerializeField] private float _waveSpeed = 3f;
        
        [Header("═══════════════════════════════════════")]
        [Header("        FADE/SCALE PER CHAR")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private float _charDelay = 0.03f;
        [SerializeField] private float _charDuration = 0.3f;

        [Header("═══════════════════════════════════════")]
        [Header("             AUDIO")]
        [Header("═══════════════════════════════════════")]
        [SerializeField] private AudioCueSO _typeSound;
        [SerializeField, Range(0, 1)] private float _typeSoundVolume = 0.2f;

        private TextMeshProUGUI _textComponent;
        /// <summary>
        /// The text every animation aims for. It is taken from the component in Awake and replaced
        /// by SetText, where null becomes an empty string.
        /// </summary>
        private string _fullText;
        private float _currentNumber;
        /// <summary>
        /// Holds the running coroutine so Stop can end it. The wave and rainbow loops, and the fade
        /// and scale routines, are all stored here.
        /// </summary>
        private Coroutine _animationCoroutine;
        private bool _isAnimating;

        public bool IsAnimating => _isAnimating;
        public string FullText => _fullText;

        #region Lifecycle

        protected override void Awake()
        {
            base.Awake();
            _textComponent = GetComponent<TextMeshProUGUI>();
            // Captures the text typed in the editor, so an animation on enable reveals the
            // authored text.
            _fullText = _textComponent.text;
            SetupAudio();
        }

        private void OnEnable()
        {
            // OnEnable runs after Awake, so _fullText is already set when this Play call reads it.
            if (_playOnEnable && _animation != TextAnimation.None)
            {
                Play();
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Stopping on disable ends coroutines and looping tweens, so a re-enabled object
            // starts fresh.
            Stop();
        }

        #endregion

        #region Audio Setup


        private void SetupAudio()
        {
        }

        #endregion

        #region Public API

        public void Play()
        {
            // With juice disabled, the full text is shown immediately. No completion callback
            // fires and Stop is not called.
            if (!IsJuiceEnabled)
            {
                if (_textComponent != null) _textComponent.text = _fullText;
                return;
            }
            // Stops first, so a second Play call never runs two coroutines that write to the same
            // mesh.
            Stop();

            // Ensure object is active and valid before starting animation
            if (!this.gameObject.activeInHierarchy)
            {
                // Coroutines cannot start on an inactive GameObject. The text is therefore
                // finished immediately and completion is raised, so callers waiting on it are not
                // left hanging.
                if (_textComponent != null) _textComponent.text = _fullText;
                _isAnimating = false;
                InvokeComplete();
                return;
            }

            // TextAnimation.None matches no case, so the text is left as it is.
            switch (_animation)
            {
                case TextAnimation.Typewriter:
                    _animationCoroutine = StartCoroutine(TypewriterRoutine(false));
                    break;
                case TextAnimation.TypewriterWithCursor:
                    _animationCoroutine = StartCoroutine(TypewriterRoutine(true));
                    break;
                case TextAnimation.WaveLoop:
                    _animationCoroutine = StartCoroutine(WaveRoutine());
                    break;
                case TextAnimation.ShinyRainbow:
                    _animationCoroutine = StartCoroutine(ShinyRainbowRoutine());
                    break;
                case TextAnimation.FadeIn:
                    PlayFadePerChar();
                    break;
                case TextAnimation.ScaleIn:
                    PlayScalePerChar();
                    break;
            }
        }

        public void Stop()
        {
            if (_animationCoroutine != null)
            {
                StopCoroutine(_animationCoroutine);
                _animationCoroutine = null;
            }
            // Kills every tween whose target is this component, which covers the number counter
            // and the elemental pulse.
            DOTween.Kill(this);
            _isAnimating = false;
            
            if (_textComponent != null)
            {
                // Rebuilds the mesh from the current text, undoing alpha, scale, offset and colour
                // edits made by the per-character routines.
                _textComponent.ForceMeshUpdate();
            }
        }

        public void SetText(string text, bool animate = true)
        {
            // Safety: Ensure component and fullText are set
            if (_textComponent == null)
            {
                // Covers SetText being called before Awake, for example on a freshly instantiated
                // object, by resolving the component on demand.
                _textComponent = GetComponent<TextMeshProUGUI>();
                if (_textComponent != null)
                {
                    _fullText = _textComponent.text;
                }
                EnsureInitialized();
            }

            // Plays only when animation is requested and a mode is set. Otherwise the text is
            // assigned directly.
            _fullText = text ?? "";
            if (animate && _animation != TextAnimation.None)
            {
                Play();
            }
            else if (_textComponent != null)
            {
                _textComponent.text = _fullText;
            }
        }

        public void AnimateNumber(float from, float to, Action<float> onUpdate = null)
        {
            Stop();
            _isAnimating = true;
            _currentNumber = from;
            
            // Tweens _currentNumber from 'from' to 'to' over _counterDuration. Each tween step
            // writes the formatted number and passes the raw value to onUpdate.
            DOTween.To(() => _currentNumber, x => 
            {
                _currentNumber = x;
                if (_textComponent != null)
                {
                    // Example: with "N0", the value 1234.6 is shown as 1235 with a group separator
                    // in the current culture.
                    _textComponent.text = x.ToString(_numberFormat);
                }
                onUpdate?.Invoke(x);
            }, to, _counterDuration)
            .SetEase(_counterEase)
            .SetUpdate(_ignoreTimeScale)
            .SetTarget(this)
            .OnComplete(() => 
            {
                // Only clears the animating flag. Unlike the other finite modes, the counter does
                // not call InvokeComplete.
                _isAnimating = false;
            });
        }

        public void Punch(float intensity = 0.2f)
        {
            PunchScale(intensity);
        }

        /// <summary>
        /// Variant badge (e.g. "SHENG"): a fixed text in the element's colour, pulsing in scale.
        /// </summary>
        public void SetElementalPulse(ElementType element, string text)
        {
            // Sets the text without animating, then Stop kills any pulse already running before a
            // new one starts, so repeated calls do not stack loops.
            SetText(text, false);
            Stop();
            if (_textComponent != null) _textComponent.color = element.GetColor();
            if (!IsJuiceEnabled) return;

            _isAnimating = true;
            // Yoyo loops with a count of -1 run until killed. The scale swings between the
            // transform's current scale and 1.1, and only Stop ends it.
            transform.DOScale(Vector3.one * 1.1f, 0.6f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(_ignoreTimeScale)
                .SetTarget(this);
        }

        #endregion

        #region Animation Coroutines

        private IEnumerator TypewriterRoutine(bool showCursor)
        {
            _isAnimating = true;
            if (_textComponent != null) _textComponent.text = "";
            string displayText = "";
            int charIndex = 0;
            bool inTag = false;
            
            // Walks _fullText one character at a time and builds displayText. A wait happens only
            // after visible characters, not inside tags.
            while (charIndex < _fullText.Length)
            {
                char c = _fullText[charIndex];
                
                if (_supportRichText && c == '<')
                {
                    inTag = true;
                    int tagEnd = _fullText.IndexOf('>', charIndex);
                    // A '>' further along means a complete tag, which is appended whole. With no
                    // closing '>', IndexOf returns -1 and inTag stays true, so the remaining
                    // characters are added without any delay.
                    if (tagEnd > charIndex)
                    {
                        displayText += _fullText.Substring(charIndex, tagEnd - charIndex + 1);
                        charIndex = tagEnd + 1;
                        inTag = false;
                        continue;
                    }
                }
                
                // A stray '>' ends the tag state, so typing with delays resumes after it.
                if (_supportRichText && c == '>')
                {
                    inTag = false;
                }
                
                displayText += c;
                charIndex++;
                
                if (!inTag)
                {
                    if (_textComponent != null)
                    {
                        _textComponent.text = displayText + (showCursor ? _cursorChar : "");
                    }
                    
                    // Whitespace is typed silently. A sound plays only for visible characters and
                    // only when a cue is assigned.
                    if (_typeSound != null && !char.IsWhiteSpace(c))
                    {
                        AudioManager.Instance?.PlayUI(_typeSound);
                    }
                    
                    // Safe WaitForSeconds calculation
                    float safeDelay = _charactersPerSecond > 0 ? 1f / _charactersPerSecond : 0.05f;
                    
                    // Fallback to realtime if time is stopped/scaled externally, causing hang
                    if (_ignoreTimeScale || Time.timeScale <= 0.01f)
                    {
                         // Example: 30 characters per second waits about 0.033 s per character. A
                         // zero or negative rate falls back to 0.05 s.
                         yield return new WaitForSecondsRealtime(safeDelay);
                    }
                    else
                    {
                         yield return new WaitForSeconds(safeDelay);
                    }
                }
            }
            
            // Writes the exact full text at the end, which also removes the cursor.
            if (_textComponent != null) _textComponent.text = _fullText;
            _isAnimating = false;
            InvokeComplete();
        }

        private IEnumerator WaveRoutine()
        {
            _isAnimating = true;
            
            if (_textComponent != null) _textComponent.text = _fullText;
            _textComponent.ForceMeshUpdate();
            
            // Loops once per frame until the component is disabled or the animation mode changes.
            while (enabled && _animation == TextAnimation.WaveLoop)
            {
                var textInfo = _textComponent.textInfo;
                
                for (int i = 0; i < textInfo.characterCount; i++)
                {
                    var charInfo = textInfo.characterInfo[i];
                    if (!charInfo.isVisible) continue;
                    
                    int matIndex = charInfo.materialReferenceIndex;
                    int vertexIndex = charInfo.vertexIndex;
                    var vertices = textInfo.meshInfo[matIndex].vertices;
                    
                    // Each character gets a phase that grows with its index, so the sine forms a
                    // travelling wave. The offset stays within ±_waveAmplitude. Time.time is
                    // scaled time, so the wave freezes at timeScale 0.
                    float offset = Mathf.Sin(Time.time * _waveSpeed + i * _waveFrequency) * _waveAmplitude;
                    
                    for (int j = 0; j < 4; j++)
                    {
                        // Moves all four vertices of the character's quad by the same amount,
                        // shifting the glyph without distorting it.
                        vertices[vertexIndex + j].y += offset;
                    }
                }
                
                _textComponent.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
                yield return null;
                // Regenerates clean vertices after the frame, so offsets do not build up from
                // frame to frame.
                _textComponent.ForceMeshUpdate();
            }
            
            _isAnimating = false;
        }

        private IEnumerator ShinyRainbowRoutine()
        {
            _isAnimating = true;
            
            if (_textComponent != null) _textComponent.text = _fullText;
            _textComponent.ForceMeshUpdate();
            
            while (enabled && _animation == TextAnimation.ShinyRainbow)
            {
                var textInfo = _textComponent.textInfo;
                
                for (int i = 0; i < textInfo.characterCount; i++)
                {
                    var charInfo = textInfo.characterInfo[i];
                    if (!charInfo.isVisible) continue;
                    
                    int matIndex = charInfo.materialReferenceIndex;
                    int vertexIndex = charInfo.vertexIndex;
                    var colors = textInfo.meshInfo[matIndex].colors32;
                    
                    // Example: unscaled time 2 and character 3 give a hue of (0.30 + 0.24) % 1 =
                    // 0.54. Each later character is shifted 0.08 further around the hue wheel.
                    float offset = (Time.unscaledTime * 0.15f + i * 0.08f) % 1f; // Slowly hueshifting offset per character
                    
                    Color32 topColor = Color.HSVToRGB(offset, 0.3f, 1f);
                    // The bottom edge is shifted slightly in hue, a little more saturated and
                    // slightly darker, which gives each glyph a vertical gradient.
                    Color32 bottomColor = Color.HSVToRGB((offset + 0.05f) % 1f, 0.45f, 0.9f);
                    
                    for (int j = 0; j < 4; j++)
                    {
                        if (j == 1 || j == 2) // TopLeft, TopRight
                        {
                            colors[vertexIndex + j] = topColor;
                        }
                        else // BottomLeft, BottomRight
                        {
                            colors[vertexIndex + j] = bottomColor;
                        }
                    }
                }
                
                _textComponent.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
                yield return null;
                // Rebuilding the mesh here resets the colours, so the next frame starts from the
                // text's own colour before tinting again.
                _textComponent.ForceMeshUpdate();
            }
            
            _isAnimating = false;
        }

        private void PlayFadePerChar()
        {
            _isAnimating = true;
            if (_textComponent != null) _textComponent.text = _fullText;
            // Forces layout so characterCount and vertex data describe the new text before any
            // alpha is changed.
            _textComponent.ForceMeshUpdate();

            int charCount = _textComponent.textInfo.characterCount;
            
            // Empty text has nothing to fade, so completion is raised immediately.
            if (charCount == 0)
            {
                _isAnimating = false;
                InvokeComplete();
                return;
            }
            
            // Hides every character before the coroutine's first frame, so the full text never
            // flashes visible.
            for (int i = 0; i < charCount; i++)
            {
                SetCharacterAlpha(i, 0f);
            }
            
            _animationCoroutine = StartCoroutine(FadeRoutine(charCount));
        }

        private void PlayScalePerChar()
        {
            _isAnimating = true;
            if (_textComponent != null) _textComponent.text = _fullText;
            _textComponent.ForceMeshUpdate();

            int charCount = _textComponent.textInfo.characterCount;
            if (charCount == 0)
            {
                _isAnimating = false;
                InvokeComplete();
                return;
            }
            
            _animationCoroutine = StartCoroutine(ScaleRoutine(charCount));
        }

        private IEnumerator FadeRoutine(int charCount)
        {
            // The last character starts at (count × delay) and then needs _charDuration. Example:
            // 10 characters, 0.03 s delay, 0.3 s duration gives 0.6 s in total.
            float totalDuration = (charCount * _charDelay) + _charDuration;
            if (totalDuration <= 0f) totalDuration = 0.1f;
            
            float timer = 0f;
            
            while (timer < totalDuration)
            {
                // Uses unscaled time when ignoring time scale or when the game is nearly paused,
                // so the reveal still finishes.
                float delta = (_ignoreTimeScale || Time.timeScale <= 0.01f) 
                              ? Time.unscaledDeltaTime 
                              : Time.deltaTime;
                timer += delta;
                // Equivalent to min(timer, totalDuration), so the last frame draws exactly the end
                // state.
                float t = Mathf.Clamp01(timer / totalDuration) * totalDuration;
                
                for (int i = 0; i < charCount; i++)
                {
                    float charStartTime = i * _charDelay;
                    float charEndTime = charStartTime + _charDuration;
                    float visibility = 0f;
                    // Protect against zero duration
                    float safeDuration = _charDuration > 0.001f ? _charDuration : 0.001f;
                    
                    // Example: with a 0.03 s delay and 0.3 s duration, character 2 starts at 0.06
                    // s. At t = 0.15 s its alpha is (0.15 - 0.06) / 0.3 = 0.3.
                    if (t >= charEndTime)
                        visibility = 1f;
                    else if (t > charStartTime)
                        visibility = (t - charStartTime) / safeDuration;
                    
                    SetCharacterAlpha(i, visibility);
                }
                
                yield return null;
            }
            
            _isAnimating = false;
            InvokeComplete();
        }

        private IEnumerator ScaleRoutine(int charCount)
        {
            float totalDuration = (charCount * _charDelay) + _charDuration;
            if (totalDuration <= 0f) totalDuration = 0.1f;
            
            float timer = 0f;
            
            while (timer < totalDuration)
            {
                float delta = (_ignoreTimeScale || Time.timeScale <= 0.01f) 
                              ? Time.unscaledDeltaTime 
                              : Time.deltaTime;
                timer += delta;
                float t = Mathf.Clamp01(timer / totalDuration) * totalDuration;
                
                // Restores unscaled vertices at the start of each frame, so ScaleCharacter scales
                // from the original glyph and never compounds.
                _textComponent.ForceMeshUpdate();
                for (int i = 0; i < charCount; i++)
                {
                    float charStartTime = i * _charDelay;
                    float charEndTime = charStartTime + _charDuration;
                    float scale = 1f;
                    
                    if (t > charStartTime && t < charEndTime)
                    {
                        // Protect against zero duration
                        float safeDuration = _charDuration > 0.001f ? _charDuration : 0.001f;
                        float progress = (t - charStartTime) / safeDuration;
                        // We can approximate easeOutBack manually:
                        float s = 1.70158f;
                        // This computes easeOutBack. Progress 0 gives eased 0 and progress 1 gives
                        // eased 1. At progress 0.5, eased is about 1.088, which overshoots.
                        progress = progress - 1;
                        float eased = (progress) * progress * ((s + 1) * progress + s) + 1;
                        // Maps eased 0 to scale 1.5 and eased 1 to scale 1. The overshoot briefly
                        // dips below 1, to about 0.956 at the halfway point, before settling.
                        scale = Mathf.LerpUnclamped(1.5f, 1f, eased);
                    }
                    else if (t <= charStartTime)
                    {
                        scale = 1f;
                    }
                    
                    ScaleCharacter(i, scale);
                }
                
                yield return null;
            }
            
            _isAnimating = false;
            InvokeComplete();
        }

        #endregion

        #region Character Manipulation

        private void SetCharacterAlpha(int index, float alpha)
        {
            var textInfo = _textComponent.textInfo;
            if (index >= textInfo.characterCount) return;
            
            var charInfo = textInfo.characterInfo[index];
            if (!charInfo.isVisible) return;
            
            int matIndex = charInfo.materialReferenceIndex;
            int vertexIndex = charInfo.vertexIndex;
            // Maps alpha 0..1 to a byte, truncating. 0.5 becomes 127. Invisible characters such as
            // spaces have no quad and are skipped above.
            byte alphaValue = (byte)(alpha * 255);
            
            var colors = textInfo.meshInfo[matIndex].colors32;
            for (int i = 0; i < 4; i++)
            {
                colors[vertexIndex + i].a = alphaValue;
            }
            
            _textComponent.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
        }

        private void ScaleCharacter(int index, float scale)
        {
            var textInfo = _textComponent.textInfo;
            if (index >= textInfo.characterCount) return;
            
            var charInfo = textInfo.characterInfo[index];
            if (!charInfo.isVisible) return;
            
            // Current vertices are refreshed once per frame by the caller
            
            int matIndex = charInfo.materialReferenceIndex;
            int vertexIndex = charInfo.vertexIndex;
            var vertices = textInfo.meshInfo[matIndex].vertices;
            var originalVertices = textInfo.meshInfo[matIndex].vertices;
            
            // Vertices 0 and 2 are opposite corners of the glyph quad, so their midpoint is the
            // quad's centre and scaling keeps the glyph in place.
            Vector3 center = (vertices[vertexIndex] + vertices[vertexIndex + 2]) / 2;
            
            for (int i = 0; i < 4; i++)
            {
                // The centre is computed before the loop, so writing each vertex in place does not
                // change the point later vertices scale around.
                originalVertices[vertexIndex + i] = center + (vertices[vertexIndex + i] - center) * scale;
            }
            
            _textComponent.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
        }

        #endregion

        /// <summary>
        /// The stored values are serialized by number in scenes and prefabs, so renumbering them
        /// changes which animation existing objects use.
        /// </summary>
        public enum TextAnimation
        {
            None = 0,
            Typewriter = 1,
            TypewriterWithCursor = 2,
            FadeIn = 3,
            ScaleIn = 4,
            WaveLoop = 5,
            ShinyRainbow = 6
        }
    }
}
