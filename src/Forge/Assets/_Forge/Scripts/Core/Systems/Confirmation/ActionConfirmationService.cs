/*
 * Decides whether a player action needs a confirmation dialog. If it does, the request goes to
 * ActionConfirmationDialogUI; otherwise the request's OnConfirm runs at once. Per-type on/off
 * choices are kept in PlayerPrefs under keys built from the enum's integer value, and every real
 * type defaults to on. Instance finds or creates one persistent service, Awake destroys later
 * duplicates, and setters save immediately and raise OnConfirmationSettingChanged.
 */
using System;
using UnityEngine;
using Forge.View.UI.Dialogs;

namespace Forge.Core.Systems.Confirmation
{
    /// <summary>
    /// Tipos de ações que exigem confirmação do usuário.
    /// </summary>
    public enum ActionConfirmationType
    {
        /// <summary>
        /// None is never stored, and ShouldConfirm reports false for it, so a request of type None
        /// runs its OnConfirm without a dialog.
        /// </summary>
        None,
        UnitMerge,
        CardMerge,
        UnitSell,
        RerollShop,
        UnitReturnToHand
    }

    /// <summary>
    /// Serviço central de confirmação de ações. 
    /// Respeita as preferências do usuário em PlayerPrefs.
    /// Se a confirmação estiver desativada, executa a ação diretamente.
    /// </summary>
    public class ActionConfirmationService : MonoBehaviour
    {
        #region Singleton

        private static ActionConfirmationService _instance;
        /// <summary>
        /// Searches the scene lazily, inactive objects included, and builds a new GameObject only
        /// if none exists. DontDestroyOnLoad is applied only while playing.
        /// </summary>
        public static ActionConfirmationService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<ActionConfirmationService>(FindObjectsInactive.Include);

                    if (_instance == null)
                    {
                        GameObject go = new GameObject("[ActionConfirmationService]");
                        _instance = go.AddComponent<ActionConfirmationService>();
                        
                        if (Application.isPlaying)
                        {
                            DontDestroyOnLoad(go);
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Keys are this prefix plus the enum's integer value, so UnitSell (3) is stored as
        /// ActionConfirm_3. Reordering the enum would attach saved choices to other types.
        /// </summary>
        private const string PREF_PREFIX = "ActionConfirm_";

        #endregion

        #region Events

        /// <summary>
        /// Raised by SetConfirmationEnabled with the new value, and by ResetAllConfirmations with
        /// each type's default.
        /// </summary>
        public event Action<ActionConfirmationType, bool> OnConfirmationSettingChanged;

        #endregion

        #region State

        /// <summary>
        /// Reflects only whether the dialog singleton is open, since the service keeps no pending
        /// request of its own.
        /// </summary>
        public bool IsConfirming => ActionConfirmationDialogUI.Instance != null && ActionConfirmationDialogUI.Instance.IsOpen;

        #endregion

        #region Lifecycle

        private void Awake()
        {
            // A second instance destroys its whole GameObject, so only the one already held in
            // _instance stays.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            // DontDestroyOnLoad only applies to root objects, so a nested service stays tied to
            // its scene.
            if (transform.parent == null && Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Verifica se confirmação deve ser exigida para um tipo de ação.
        /// </summary>
        public bool ShouldConfirm(ActionConfirmationType type)
        {
            if (type == ActionConfirmationType.None) return false;

            string key = GetPrefKey(type);
            bool defaultState = GetDefaultStateForType(type);
            int defaultInt = defaultState ? 1 : 0;
            
            // Only a stored 1 counts as enabled, and when no key exists the type's default
            // decides.
            return PlayerPrefs.GetInt(key, defaultInt) == 1;
        }

        /// <summary>
        /// Altera a configuração de confirmação para um tipo específico.
        /// </summary>
        public void SetConfirmationEnabled(ActionConfirmationType type, bool enabled)
        {
            if (type == ActionConfirmationType.None) return;

            PlayerPrefs.SetInt(GetPrefKey(type), enabled ? 1 : 0);
            // Persisted before listeners are told.
            PlayerPrefs.Save();
            
            OnConfirmationSettingChanged?.Invoke(type, enabled);
        }

        /// <summary>
        /// Reseta todas as confirmações para seus valores padrão.
        /// </summary>
        public void ResetAllConfirmations()
        {
            // Deleting the keys, rather than writing defaults, lets ShouldConfirm fall back to
            // GetDefaultStateForType, so changed defaults also reach players who reset.
            foreach (ActionConfirmationType type in Enum.GetValues(typeof(ActionConfirmationType)))
            {
                if (type == ActionConfirmationType.None) continue;
                PlayerPrefs.DeleteKey(GetPrefKey(type));
                OnConfirmationSettingChanged?.Invoke(type, GetDefaultStateForType(type));
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Solicita confirmação para uma ação. 
        /// Se o tipo de ação não estiver configurado para exigir confirmação, executa o onConfirm salvo na request na hora.
        /// </summary>
        public void RequestConfirmation(ActionConfirmationRequest request)
        {
            if (request == null) return;

            // When confirmation is off, OnConfirm runs synchronously inside this call and no
            // dialog appears.
            if (!ShouldConfirm(request.Type))
            {
                request.OnConfirm?.Invoke();
                return;
            }

            // If no dialog can be obtained, the action still runs, so callers lose only the prompt
            // and never the action.
            var dialog = ActionConfirmationDialogUI.EnsureInstance();
            if (dialog != null)
            {
                dialog.Show(request);
            }
            else
            {
                Debug.LogWarning("[ActionConfirmationService] ActionConfirmationDialogUI não pôde ser instanciado. Executando ação diretamente.");
                request.OnConfirm?.Invoke();
            }
        }

        /// <summary>
        /// Verifica se todas as confirmações estão habilitadas.
        /// </summary>
        public bool AreAllConfirmationsEnabled()
        {
            // Checks only UnitMerge, UnitSell and UnitReturnToHand; CardMerge and RerollShop do
            // not affect the result.
            return ShouldConfirm(ActionConfirmationType.UnitMerge) &&
                   ShouldConfirm(ActionConfirmationType.UnitSell) &&
                   ShouldConfirm(ActionConfirmationType.UnitReturnToHand);
        }

        /// <summary>
        /// Verifica se pelo menos uma confirmação está habilitada.
        /// </summary>
        public bool AreAnyConfirmationsEnabled()
        {
            // RerollShop is not consulted here, so having only RerollShop on still gives false.
            return ShouldConfirm(ActionConfirmationType.UnitMerge) ||
                   ShouldConfirm(ActionConfirmationType.CardMerge) ||
                   ShouldConfirm(ActionConfirmationType.UnitSell) ||
                   ShouldConfirm(ActionConfirmationType.UnitReturnToHand);
        }

        /// <summary>
        /// Habilita ou desabilita todas as confirmações de uma só vez.
        /// </summary>
        public void SetAllConfirmationsEnabled(bool enabled)
        {
            SetConfirmationEnabled(ActionConfirmationType.UnitMerge, enabled);
            SetConfirmationEnabled(ActionConfirmationType.CardMerge, enabled);
            SetConfirmationEnabled(ActionConfirmationType.UnitSell, enabled);
            SetConfirmationEnabled(ActionConfirmationType.UnitReturnToHand, enabled);
            
            // RerollShop is only switched on here, so disabling all leaves its current setting
            // unchanged.
            if (enabled)
            {
                SetConfirmationEnabled(ActionConfirmationType.RerollShop, true);
            }
        }

        #endregion

        #region Internal Helpers

        private static string GetPrefKey(ActionConfirmationType type)
        {
            return $"{PREF_PREFIX}{(int)type}";
        }

        private static bool GetDefaultStateForType(ActionConfirmationType type)
        {
            // Every real type defaults to confirming, and only None, or any unlisted value, is
            // false.
            return type switch
            {
                ActionConfirmationType.UnitMerge => true,
                ActionConfirmationType.CardMerge => true,
                ActionConfirmationType.UnitSell => true,
                ActionConfirmationType.RerollShop => true,
                ActionConfirmationType.UnitReturnToHand => true,
                _ => false
            };
        }

        #endregion
    }
}
