/*
 * Manages a placeable bounty board and its registration as a build piece. Each live board shows
 * one poster child per active contract, up to seven, and opens the contract UI when the local
 * player interacts with it. The registrar loads the prefab through PieceManager and prepares it.
 * It also keeps a hidden, renamed copy that ZNetScene can resolve by the older name. RegisterPiece
 * has to run before OnZNetSceneReady, because that is what creates the alias that later gets added
 * to the scene's prefab tables. OnObjectDbReady only logs whether the Hammer build menu contains
 * the piece.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace BountyHuntercontract
{
    internal sealed class BountyBoardInteract : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Holds every board between Awake and OnDestroy, so that RefreshAllContractPosters can
        /// reach each board in the world from static code.
        /// </summary>
        private static readonly HashSet<BountyBoardInteract> Instances = new HashSet<BountyBoardInteract>();
        private const int PosterSlots = 7;

        private readonly GameObject[] _contractPosters = new GameObject[PosterSlots];
        /// <summary>
        /// -1 means no visibility has been applied yet. Math.Min never returns a negative here, so
        /// the next refresh always differs from -1 and applies it.
        /// </summary>
        private int _shownPosterCount = -1;
        /// <summary>
        /// Stops the missing-slots warning from repeating on every refresh of the same board.
        /// </summary>
        private bool _missingPosterSlotsLogged;

        private void Awake()
        {
            Instances.Add(this);
            RefreshContractPosters();
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        internal static void RefreshAllContractPosters()
        {
            // Iterates a snapshot so the set can change while boards refresh without breaking the
            // enumeration. The null check uses Unity's equality, which also catches destroyed
            // boards.
            foreach (BountyBoardInteract board in Instances.ToArray())
            {
                if (board != null) board.RefreshContractPosters();
            }
        }

        private void RefreshContractPosters()
        {
            int foundSlots = ResolveContractPosters();
            // With no slots found, the count resets to -1 and the method leaves, so posters are
            // applied once slots can be resolved on a later refresh.
            if (foundSlots == 0)
            {
                _shownPosterCount = -1;
                if (!_missingPosterSlotsLogged)
                {
                    _missingPosterSlotsLogged = true;
                    BountyDiagnostics.Warning("BOARD", "Could not find poster children contra1..contra7 on '" + gameObject.name + "'.");
                }
                return;
            }

            int activeContracts = BountyClient.Contracts.Count(contract => contract.Status == BountyStatus.Active);
            int wanted = Math.Min(PosterSlots, activeContracts);
            if (_shownPosterCount == wanted) return;

            for (int i = 0; i < _contractPosters.Length; i++)
            {
                GameObject poster = _contractPosters[i];
                // Index i maps to poster contra(i+1). With wanted 3, contra1 to contra3 are active
                // and contra4 to contra7 are hidden. Slots that were not found stay null and are
                // skipped.
                if (poster != null) poster.SetActive(i < wanted);
            }

            _shownPosterCount = wanted;
            BountyDiagnostics.Detailed("BOARD", "Updated contract posters visible=" + wanted + " activeContracts=" + activeContracts + ".");
        }

        private int ResolveContractPosters()
        {
            // Includes inactive children, because hidden posters must still be found to be shown
            // later.
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            int foundSlots = 0;
            for (int i = 0; i < PosterSlots; i++)
            {
                // Slots found earlier are kept. Only empty slots are searched again, by exact
                // child name contra1 to contra7, so a missing poster can be picked up on a later
                // refresh.
                if (_contractPosters[i] == null)
                {
                    string expectedName = "contra" + (i + 1);
                    Transform found = transforms.FirstOrDefault(item => item.name == expectedName);
                    _contractPosters[i] = found != null ? found.gameObject : null;
                }
                if (_contractPosters[i] != null) foundSlots++;
            }
            return foundSlots;
        }

        public float GetHoverOffset()
        {
            return 0.0f;
        }

        public string GetHoverName()
        {
            return BountyLocalization.Text("Tablón de contratos", "Bounty Board");
        }

        public string GetHoverText()
        {
            // Falls back to E when localization is unavailable or when the token comes back
            // unresolved, still containing $KEY_Use.
            string key = "E";
            if (Localization.instance != null)
            {
                string localized = Localization.instance.Localize("$KEY_Use");
                if (!string.IsNullOrWhiteSpace(localized) && !localized.Contains("$KEY_Use"))
                {
                    key = localized;
                }
            }

            string action = BountyLocalization.Text("Abrir contratos de asesinato", "Open assassination contracts");
            return "[<color=yellow><b>" + key + "</b></color>] " + action;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-interactions and any humanoid other than the local player are refused with
            // false, so the UI opens only for the client that pressed the key.
            if (hold || user != Player.m_localPlayer)
            {
                BountyDiagnostics.Detailed("BOARD", "Ignored interaction. hold=" + hold + ", localPlayer=" + (user == Player.m_localPlayer) + ".");
                return false;
            }

            BountyDiagnostics.Info("BOARD", "Board interaction accepted by " + BountyDiagnostics.LocalIdentity() + " board=" + gameObject.name + " pos=" + BountyDiagnostics.Format(transform.position) + ".");
            BountyUI.Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Item use on the board is always refused, and the method returns false.
            BountyDiagnostics.Detailed("BOARD", "UseItem ignored for " + (item?.m_shared?.m_name ?? "<null item>") + ".");
            return false;
        }
    }

    internal static class BountyBoardRegistrar
    {
        internal const string AssetBundleName = "bountyhunterv2";
        internal const string AssetFolderName = "assets";
        /// <summary>
        /// Name given to the loaded prefab and used to look it up in ZNetScene and the Hammer piece
        /// table.
        /// </summary>
        internal const string PrefabName = "BH_BOARDBOUNTY";
        /// <summary>
        /// Name of the hidden copy created by CreateLegacyNetworkAlias and registered under its
        /// stable hash in ZNetScene.
        /// </summary>
        internal const string LegacyPrefabName = "BHC_BountyBoard";

        internal static GameObject Prefab => _prefab;
        private static PieceManager.BuildPiece? _piece;
        private static GameObject? _prefab;
        private static GameObject? _legacyPrefab;
        private static GameObject? _legacyContainer;
        /// <summary>
        /// Set before the try block, so a failed registration is never retried. Later calls only
        /// log the current prefab.
        /// </summary>
        private static bool _registrationAttempted;
        private static bool _buildMenuLogged;
        private static int _buildMenuChecks;
        private static int _lastSceneGeneration;

        internal static void RegisterPiece()
        {
            if (_registrationAttempted)
            {
                BountyDiagnostics.Detailed("ASSET", "RegisterPiece called again. Current prefab=" + (_prefab != null ? _prefab.name : "<failed>") + ".");
                return;
            }
            _registrationAttempted = true;
            PieceManager.BuildPiece.ConfigurationEnabled = true;
            try
            {
                BountyDiagnostics.Info("ASSET", "Registering PieceManager build piece bundle='" + AssetBundleName + "' prefab='" + PrefabName + "'.");
                _piece = new PieceManager.BuildPiece(AssetBundleName, PrefabName, AssetFolderName);
                _prefab = _piece.Prefab;

                // A null prefab is turned into an exception so the catch block below resets the
                // state in one place.
                if (_prefab == null)
                {
                    throw new InvalidDataException("PieceManager returned a null prefab for " + PrefabName + ".");
                }

                // The prefab is fixed up before the recipe and alias are set up, so the alias copy
                // inherits the added component and the removed Sign.
                ConfigurePrefab(_prefab);

                _piece.Name.English("Bounty Board");
                _piece.Name.Spanish("Tablón de contratos");
                _piece.Name.Portuguese_Brazilian("Quadro de recompensas");
                _piece.Description.English("Publish and accept assassination contracts against other players.");
                _piece.Description.Spanish("Publica y acepta contratos de asesinato contra otros jugadores.");
                _piece.Description.Portuguese_Brazilian("Publique e aceite contratos de assassinato contra outros jogadores.");
                _piece.RequiredItems.Add("FineWood", 10, true);
                _piece.RequiredItems.Add("Bronze", 2, true);
                _piece.Category.Set(PieceManager.BuildPieceCategory.Furniture);
                _piece.Tool.Add("Hammer");
                _piece.Crafting.Set(PieceManager.CraftingTable.Workbench);
                _piece.SpecialProperties = new PieceManager.SpecialProperties
                {
                    AdminOnly = true,
                    NoConfig = false
                };

                // Takes the snap point count from PieceManager's helper and reports it in the
                // success log.
                int snapPointCount = PieceManager.SnapPointMaker.EnsureSnapPoints(_prefab);
                CreateLegacyNetworkAlias();
                LogPrefabReport(_prefab, "ASSET PREFAB");
                BountyDiagnostics.Info("BOARD", "PieceManager registration configured successfully: category=Furniture, tool=Hammer, station=Workbench, recipe=FineWood:10/Bronze:2, AdminOnly=true, NoConfig=false, snapPoints=" + snapPointCount + ".");
            }
            catch (Exception e)
            {
                // On any failure both fields become null. Prefab then returns null and
                // OnObjectDbReady exits early.
                _piece = null;
                _prefab = null;
                BountyDiagnostics.Error("ASSET", e, "Failed to register build piece '" + PrefabName + "'.");
            }
        }

        private static void ConfigurePrefab(GameObject prefab)
        {
            prefab.name = PrefabName;

            // Copies placed from an inactive prefab would also be inactive, so the prefab is
            // activated here.
            if (!prefab.activeSelf)
            {
                prefab.SetActive(true);
                BountyDiagnostics.Warning("ASSET", "AssetBundle prefab was inactive. Set activeSelf=true so placed copies are visible.");
            }

            Sign sign = prefab.GetComponent<Sign>();
            if (sign != null)
            {
                // DestroyImmediate removes the Sign now rather than at the end of the frame, so
                // the checks below and the alias copy never contain it.
                UnityEngine.Object.DestroyImmediate(sign);
                BountyDiagnostics.Detailed("BOARD", "Removed inherited Sign component.");
            }

            if (prefab.GetComponent<BountyBoardInteract>() == null)
            {
                prefab.AddComponent<BountyBoardInteract>();
                BountyDiagnostics.Info("BOARD", "Attached BountyBoardInteract to " + PrefabName + ".");
            }

            Piece piece = prefab.GetComponent<Piece>();
            // These exceptions reach the catch in RegisterPiece, which abandons the registration.
            if (piece == null) throw new InvalidDataException(PrefabName + " has no Piece component.");
            if (prefab.GetComponent<ZNetView>() == null) throw new InvalidDataException(PrefabName + " has no ZNetView component.");

            piece.m_name = "Bounty Board";
            piece.m_description = "Publish and accept assassination contracts against other players.";
            // Enabled on the main prefab. The alias sets the same field to false.
            piece.m_enabled = true;
        }

        private static void CreateLegacyNetworkAlias()
        {
            // Requires a prepared prefab and runs at most once. After a failure, _legacyPrefab is
            // null again, so a later call would try again.
            if (_prefab == null || _legacyPrefab != null) return;
            _legacyContainer = new GameObject("BHC_LegacyPrefabContainer");
            UnityEngine.Object.DontDestroyOnLoad(_legacyContainer);
            // The container is inactive and survives scene loads. The alias under it stays
            // inactive in the hierarchy even though its own activeSelf is true.
            _legacyContainer.SetActive(false);
            bool prefabWasActive = _prefab.activeSelf;
            try
            {
                // Deactivating the source makes the clone start inactive, so its components,
                // including BountyBoardInteract, do not Awake when it is instantiated.
                if (prefabWasActive) _prefab.SetActive(false);
                _legacyPrefab = UnityEngine.Object.Instantiate(_prefab);
                _legacyPrefab.name = LegacyPrefabName;
                _legacyPrefab.transform.SetParent(_legacyContainer.transform, false);
                _legacyPrefab.SetActive(true);
                Piece piece = _legacyPrefab.GetComponent<Piece>();
                // The alias is not offered as a buildable piece state; only the main prefab keeps
                // m_enabled true.
                if (piece != null) piece.m_enabled = false;
                BountyDiagnostics.Info("ASSET", "Created hidden legacy network alias '" + LegacyPrefabName + "'.");
            }
            catch (Exception exception)
            {
                BountyDiagnostics.Error("ASSET", exception, "Could not create legacy prefab alias.");
                if (_legacyPrefab != null) UnityEngine.Object.Destroy(_legacyPrefab);
                _legacyPrefab = null;
            }
            finally
            {
                // Always restores the source prefab's active state, whether cloning succeeded or
                // not.
                if (prefabWasActive && _prefab != null) _prefab.SetActive(true);
            }
        }

        internal static void OnZNetSceneReady(ZNetScene scene)
        {
            if (scene == null) return;
            // Counts scene-ready callbacks. The count only appears in the log.
            _lastSceneGeneration++;
            if (_legacyPrefab != null)
            {
                // ZNetScene's named table is keyed by the stable hash of the prefab name, so
                // objects saved under the legacy name resolve to the alias.
                int legacyHash = LegacyPrefabName.GetStableHashCode();
                if (!scene.m_prefabs.Contains(_legacyPrefab)) scene.m_prefabs.Add(_legacyPrefab);
                // An existing entry for the same hash is never replaced. If it is a different
                // object it is only reported, and the scene keeps the original.
                if (scene.m_namedPrefabs.TryGetValue(legacyHash, out GameObject existingLegacy))
                {
                    if (existingLegacy != _legacyPrefab)
                    {
                        BountyDiagnostics.Warning("BOARD", "Legacy hash collision with prefab '" + existingLegacy.name + "'.");
                    }
                }
                else
                {
                    scene.m_namedPrefabs.Add(legacyHash, _legacyPrefab);
                }
            }
            // PieceManager may not have added the main prefab yet. In that case this returns
            // early, and only the Hammer check in OnObjectDbReady looks again.
            GameObject prefab = scene.GetPrefab(PrefabName);
            if (prefab == null)
            {
                BountyDiagnostics.Warning("BOARD", "ZNetScene Awake completed before PieceManager exposed '" + PrefabName + "'. It will be checked again from the Hammer table.");
                return;
            }
            BountyDiagnostics.Info("BOARD", "ZNetScene registration OK generation=" + _lastSceneGeneration + " prefab='" + prefab.name + "' hash=" + PrefabName.GetStableHashCode() + ".");
            LogPrefabReport(prefab, "NETWORK PREFAB");
        }

        internal static void OnObjectDbReady()
        {
            // The whole build-menu check runs only in diagnostic mode, and it stops for good once
            // the piece has been seen.
            if (!BountyDiagnostics.DiagnosticModeEnabled) return;

            if (_prefab == null || ObjectDB.instance == null || _buildMenuLogged) return;

            _buildMenuChecks++;
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            PieceTable pieceTable = hammer?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (pieceTable == null)
            {
                BountyDiagnostics.Detailed("BOARD", "Hammer PieceTable not ready yet. check=" + _buildMenuChecks + ".");
                return;
            }
            // Matches either the same object or any piece with the same name, because the table
            // may hold a different instance of the prefab.
            GameObject inMenu = pieceTable.m_pieces.FirstOrDefault(piece => piece != null && (piece == _prefab || piece.name == PrefabName));
            if (inMenu != null)
            {
                _buildMenuLogged = true;
                BountyDiagnostics.Info("BOARD", "Hammer registration OK: '" + PrefabName + "' is present in the build menu. totalPieces=" + pieceTable.m_pieces.Count + " checks=" + _buildMenuChecks + ".");
            }
            else if (_buildMenuChecks == 3 || _buildMenuChecks == 10)
            {
                BountyDiagnostics.Warning("BOARD", "PieceManager has not added '" + PrefabName + "' to Hammer yet. check=" + _buildMenuChecks + " totalPieces=" + pieceTable.m_pieces.Count + ".");
            }
            else
            {
                BountyDiagnostics.Detailed("BOARD", "Waiting for PieceManager Hammer registration. check=" + _buildMenuChecks + ".");
            }
        }

        private static void LogPrefabReport(GameObject prefab, string label)
        {
            Piece piece = prefab.GetComponent<Piece>();
            ZNetView netView = prefab.GetComponent<ZNetView>();
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            Collider[] colliders = prefab.GetComponentsInChildren<Collider>(true);
            // Counts descendants, inactive ones included, whose name starts with _snappoint in any
            // letter case. The root itself is excluded.
            int snapPoints = prefab.GetComponentsInChildren<Transform>(true).Count(transform => transform != prefab.transform && transform.name.StartsWith("_snappoint", StringComparison.OrdinalIgnoreCase));
            BountyDiagnostics.Info("BOARD", label + " report: name=" + prefab.name + ", activeSelf=" + prefab.activeSelf + ", Piece=" + (piece != null) + ", ZNetView=" + (netView != null) + ", WearNTear=" + (wearNTear != null) + ", Renderers=" + renderers.Length + ", Colliders=" + colliders.Length + ", SnapPoints=" + snapPoints + ".");
            foreach (Renderer renderer in renderers)
            {
                // Null material slots are skipped, and a material without a shader is shown as no
                // shader.
                string materials = string.Join(", ", renderer.sharedMaterials.Where(material => material != null).Select(material => material.name + "[" + (material.shader != null ? material.shader.name : "no shader") + "]"));
                BountyDiagnostics.Detailed("BOARD", "Renderer '" + renderer.name + "' enabled=" + renderer.enabled + " materials=" + materials + ".");
            }
        }
    }
}
