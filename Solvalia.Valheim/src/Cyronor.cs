/*
 * Binds a Valheim build piece to a networked portal, registering it only once its ZDO exists and
 * keeping a static list of live gates. Registration stamps a version on unversioned gates through
 * their owner and adds the companion effect components once. Start uses that stamp to report a
 * fresh build to its creator. Update polls the manager every half second to check danger through a
 * live link, report a new link, and tint the model. Hover text gathers tag, link, seal, biome and
 * waiting lines into one localized string, while Interact guards tag editing and re-linking, with
 * the edited tag returned through SetText as a rename request.
 */
using System.Collections.Generic;
using Solvalia.Core;
using UnityEngine;

namespace Solvalia.Valheim
{
    /// <summary>
    ///     A configurable Cyronor Portal. Prefabs provide a shared model renderer and an in-plane
    ///     interior volume. Runtime colour, tag, and link state are instance data.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Cyronor : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Shared by all gates: an instance is added once in TryRegister and removed in OnDestroy,
        /// and others read it through Instances.
        /// </summary>
        private static readonly List<Cyronor> InstancesList = new List<Cyronor>();
        /// <summary>
        /// Passed as the character limit when the tag input box is requested in Interact.
        /// </summary>
        public const int MaxTagLength = 20;

        public BoxCollider m_openingVolume;

        public MeshRenderer m_model;

        internal OdinPortalVisual m_odinVisual;

        public Color m_colorUnconnected = new Color(0.4f, 0.4f, 0.4f);
        public Color m_colorConnected = new Color(0.35f, 0.75f, 1f);
        public float m_hoverOffset;

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private ZNetView m_nview;
        private bool m_registered;
        private bool m_upgrading;
        /// <summary>
        /// Starts at -1 so the first poll always differs from 0 or 1 and applies the colours; a
        /// link report needs a seen 0 first, so a gate already linked at its first poll reports
        /// nothing.
        /// </summary>
        private int m_visualState = -1;
        /// <summary>
        /// Zero at start, so the first Update after registration polls at once.
        /// </summary>
        private float m_nextVisualUpdate;
        internal static IReadOnlyList<Cyronor> Instances => InstancesList;
        /// <summary>
        /// Null when the view is absent or invalid; the properties below pass that null on to their
        /// helpers.
        /// </summary>
        internal ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        /// <summary>
        /// Empty when there is no ZDO; this string is the key for every manager query in this
        /// class.
        /// </summary>
        internal string Id => Zdo?.m_uid.ToString() ?? string.Empty;

        internal string Tag => CyronorLink.GetTag(Zdo);

        internal bool LiveViewEnabled => CyronorLiveView.IsLive(Zdo);

        internal ZDOID LinkedPortalId => CyronorLink.Get(Zdo);

        private void Awake()
        {
            TryRegister();
        }

        private void Start()
        {
            // Retries registration in case the ZDO was not there during Awake.
            TryRegister();

            // A newly built gate is reported to its builder, who is known once the placing is done.
            if (m_upgrading)
            {
                Piece piece = GetComponent<Piece>();
                // Only the creator's client reports; the count is known gates plus one, for
                // example 3 known gives 4, and with no directory it is 1.
                if (piece != null && piece.IsCreator())
                {
                    CyronorHugin.OnBuilt((CyronorDirectory.Instance?.KnownGateCount ?? 0) + 1);
                }
            }
        }

        private void TryRegister()
        {
            if (m_registered)
            {
                return;
            }
            // These lookups run only while the cached field is still unset, so a retry does not
            // repeat them.
            if (m_odinVisual is null)
            {
                m_odinVisual = GetComponentInChildren<OdinPortalVisual>(true);
            }
            if (m_nview is null)
            {
                m_nview = GetComponent<ZNetView>();
            }
            // Leaving m_registered false keeps Update and Interact inert until a later call finds
            // the ZDO.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return; // ZDO not yet synced; Start retries.
            }
            // Set before the rest so a repeat call returns early, keeping list insertion,
            // component additions and the event subscription to one each.
            m_registered = true;

            // A gate without a version stamp is newly built; its owner stamps it.
            ZDO zdo = m_nview.GetZDO();
            // Read before the stamp below, so the owner still sees a version of 0 as new after
            // writing 1.
            bool upgrading = zdo.GetInt("SeamlessPortal_Version", 0) == 0;
            // Only the owner writes the stamp; other clients just read it.
            if (m_nview.IsOwner() && zdo.GetInt("SeamlessPortal_Version", 0) != 1)
            {
                zdo.Set("SeamlessPortal_Version", 1);
            }

            // Each GetComponent check adds a companion only when the object lacks it.
            InstancesList.Add(this);
            if (GetComponent<CyronorWeather>() == null)
            {
                gameObject.AddComponent<CyronorWeather>();
            }
            if (GetComponent<CyronorAtmosphere>() == null)
            {
                gameObject.AddComponent<CyronorAtmosphere>();
            }
            if (GetComponent<CyronorClimate>() == null)
            {
                gameObject.AddComponent<CyronorClimate>();
            }
            if (GetComponent<SolvaliaSoundscape>() == null)
            {
                gameObject.AddComponent<SolvaliaSoundscape>();
            }
            if (GetComponent<CyronorLightLeak>() == null)
            {
                gameObject.AddComponent<CyronorLightLeak>();
            }
            // Frost is added only while its global switch is on.
            if (CyronorFrost.Enabled && GetComponent<CyronorFrost>() == null)
            {
                gameObject.AddComponent<CyronorFrost>();
            }

            // Read by Start; if the ZDO appears only after Start, no build is reported.
            m_upgrading = upgrading;

            // Losing a linked gate is reported.
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null)
            {
                // Removed again in OnDestroy so the handler does not outlive this component.
                wear.m_onDestroyed += OnGateDestroyed;
            }
        }

        private void OnGateDestroyed()
        {
            CyronorManager manager = SolvaliaPlugin.Manager;
            // The link is checked at the moment of destruction, by this gate's id.
            if (manager != null && manager.IsLinked(Id))
            {
                CyronorHugin.OnSevered(transform.position);
            }
        }

        private void OnDestroy()
        {
            WearNTear wear = GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_onDestroyed -= OnGateDestroyed;
            }
            // Remove does nothing for a gate that never registered.
            InstancesList.Remove(this);
        }

        private void Update()
        {
            if (!m_registered)
            {
                return;
            }

            if (Time.time >= m_nextVisualUpdate)
            {
                m_nextVisualUpdate = Time.time + 0.5f;
                CyronorManager manager = SolvaliaPlugin.Manager;
                bool linked = manager != null && manager.IsLinked(Id);
                // Runs on every poll while linked, before the unchanged-state exit, using the far
                // gate's position converted to a Unity vector.
                if (linked && manager.TryGetLinkedPair(Id, out _, out Portal far))
                {
                    CyronorHugin.CheckDanger(transform, far.Pose.Position.ToUnity());
                }

                int state = linked ? 1 : 0;
                // Returning here skips the visual writes when the link state has not changed.
                if (state == m_visualState)
                {
                    return;
                }
                // A gate seen unlinked that is now linked reports the new link.
                if (m_visualState == 0 && state == 1)
                {
                    CyronorHugin.OnLinked(transform.position);
                }
                m_visualState = state;

                m_odinVisual?.SetLinked(state == 1);
                if (m_model != null)
                {
                    // Renderer.material gives this renderer its own material, so the tint does not
                    // spread to other gates using the prefab material.
                    m_model.material.SetColor(EmissionColorId, state == 1 ? m_colorConnected : m_colorUnconnected);
                }
            }
        }

        // ----- Hoverable -----

        public string GetHoverText()
        {
            string tag = Tag;
            CyronorManager manager = SolvaliaPlugin.Manager;
            // Without a manager the vanilla unconnected token stands in for the link state.
            string link = manager?.DescribeLink(Id) ?? "$piece_portal_unconnected";
            string biome = DestinationBiome();
            // With a partner, its name labels the link; without one, only the link state is shown.
            ZDO partner = CyronorLink.GetPartner(Zdo);
            // A waiting hint appears only with a manager, the plugin enabled, and no current link.
            string underway = manager == null || !SolvaliaPlugin.IsEnabled || manager.IsLinked(Id)
                ? null
                : CyronorDirectory.WaitingHint(Zdo);

            string linkLine;
            if (partner != null)
            {
                string partnerName = CyronorLink.GetName(partner);
                linkLine = CyronorLocalization.Format("$cyronor_hover_linked_to",
                               partnerName.Length > 0 ? partnerName : CyronorLocalization.L("$cyronor_ui_no_tag"))
                           + "  [" + link + "]";
            }
            else
            {
                // The bracketed state is appended only when it differs from the unconnected token.
                linkLine = "$cyronor_hover_no_destination"
                           + (link != "$piece_portal_unconnected" ? "  [" + link + "]" : "");
            }

            string temporaryLine = CyronorTemporary.Describe(Zdo);
            string directionLine = CyronorDirection.Describe(CyronorDirection.Get(Zdo));
            string sealLine = DescribeSealedSide();
            // A locked gate shows a notice in place of the key prompts.
            string actions = CyronorLock.IsLocked(Zdo)
                ? "<color=#c8b27a>$cyronor_hover_locked</color>"
                : "[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag\n"
                  + "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                  + (partner != null ? "$cyronor_relink_action" : "$cyronor_relink_choose");

            // One Localize call resolves every $ token in the whole string, including those
            // returned by the helpers; each optional line is left out when its helper returned
            // null.
            return Localization.instance.Localize("$piece_cyronor: "
                                                  + (tag.Length > 0 ? "\"" + tag + "\"" : "$cyronor_ui_no_tag")
                                                  + "\n" + linkLine
                                                  + (temporaryLine != null
                                                      ? "\n<color=#e8c170>" + temporaryLine + "</color>"
                                                      : "")
                                                  + (directionLine != null
                                                      ? "\n<color=#c8b27a>" + directionLine + "</color>"
                                                      : "")
                                                  + (sealLine != null
                                                      ? "\n<color=#c8b27a>" + sealLine + "</color>"
                                                      : "")
                                                  + (biome != null
                                                      ? "\n<color=#9fd6ff>"
                                                        + CyronorLocalization.Format("$cyronor_leads_to", biome)
                                                        + "</color>"
                                                      : "")
                                                  + (underway != null
                                                      ? "\n<color=#c8b27a>" + underway + "</color>"
                                                      : "")
                                                  + "\n" + actions);
        }

        // Which faces are sealed, as seen from the local player; falls back to the stored seal.
        private string DescribeSealedSide()
        {
            CyronorManager manager = SolvaliaPlugin.Manager;
            Player observer = Player.m_localPlayer;
            // The player's position decides which face counts as "here" and which as "other".
            if (manager != null && observer != null && manager.TryGetSealedFaces(Id,
                    observer.transform.position, out bool a, out bool b,
                    out bool wallA, out bool wallB))
            {
                if (a && b)
                {
                    // When both faces are closed, a wall on either face picks the wall text over
                    // the seal text.
                    return wallA || wallB ? "$cyronor_wall_hover_both" : "$cyronor_seal_hover_both";
                }

                if (a)
                {
                    return wallA ? "$cyronor_wall_hover_here" : "$cyronor_seal_hover_here";
                }

                if (b)
                {
                    return wallB ? "$cyronor_wall_hover_other" : "$cyronor_seal_hover_other";
                }

                return null;
            }

            // Used when there is no manager or local player, or the live query fails.
            switch (SolvaliaSeal.Get(Zdo))
            {
                case PortalSealedSide.Back:
                    return "$cyronor_seal_hover_back";
                case PortalSealedSide.Front:
                    return "$cyronor_seal_hover_front";
                default:
                    return null;
            }
        }

        // The biome at the linked gate, from the live pair or else from the linked ZDO.
        private string DestinationBiome()
        {
            Vector3 destination;
            CyronorManager manager = SolvaliaPlugin.Manager;
            if (manager != null && manager.TryGetLinkedPair(Id, out _, out Portal far))
            {
                destination = far.Pose.Position.ToUnity();
            }
            else
            {
                ZDOID linked = LinkedPortalId;
                // ZDOID.None or an unknown ZDO yields null, so no biome line is shown.
                ZDO farZdo = linked == ZDOID.None ? null : ZDOMan.instance?.GetZDO(linked);
                if (farZdo == null)
                {
                    return null;
                }

                destination = farZdo.GetPosition();
            }

            return CyronorDirectory.BiomeToken(destination);
        }

        public string GetHoverName()
        {
            return CyronorLocalization.L("$piece_cyronor");
        }

        public float GetHoverOffset()
        {
            return m_hoverOffset;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key does nothing; only a press acts.
            if (hold)
            {
                return false;
            }

            if (!m_registered)
            {
                return false;
            }

            // Re-tag or re-route a gate only where its builder may build.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                user.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                // Returning true marks the use as handled even though only a message was shown.
                return true;
            }

            if (CyronorLock.IsLocked(Zdo))
            {
                user.Message(MessageHud.MessageType.Center, "$cyronor_msg_locked");
                return true;
            }

            // Plain Use re-tags; Alt+Use opens the re-link panel.
            if (!SolvaliaServerCheck.ServerHasMod)
            {
                user.Message(MessageHud.MessageType.Center, "$cyronor_hint_no_server_mod");
                return true;
            }

            if (alt)
            {
                // The panel is opened only when its instance exists; the use counts as handled
                // either way.
                CyronorRelinkPanel.Instance?.Open(this);
                return true;
            }

            // The input box takes its start value from GetText and hands the result to SetText.
            TextInput.instance.RequestText(this, "$piece_portal_tag", MaxTagLength);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // ----- TextReceiver (tag editing) -----

        public string GetText()
        {
            return Tag;
        }

        public void SetText(string text)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }

            string old = Tag;
            // Null becomes empty and spaces are trimmed, so " Home " becomes "Home"; an unchanged
            // result returns with no report.
            string next = (text ?? string.Empty).Trim();
            if (next == old)
            {
                return;
            }

            // Renaming a gate that already had a name is reported before the request goes out.
            if (old.Length > 0)
            {
                // Naming a gate that had no tag is not reported as a rename.
                CyronorHugin.OnRenamed();
            }

            // SetText writes nothing to the ZDO itself; Tag changes only once the request is
            // carried out.
            CyronorRename.Request(zdo.m_uid, next);
        }
    }
}
