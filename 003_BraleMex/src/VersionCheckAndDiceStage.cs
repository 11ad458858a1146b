/*
 * Checks a remote JSON release manifest against the build constants in AppVersionConfig, and
 * renders 3D dice offscreen into textures. CheckForUpdatesCoroutine downloads the manifest with
 * UnityWebRequest, hands the text to EvaluateManifest and passes the resulting UpdateCheckResult
 * to a callback. EvaluateManifest validates the product ID, the chosen platform block and its
 * build code, and reports UpdateAvailable only when the remote build is higher and its link is an
 * HTTPS URL. AtlasDiceStage keeps at most six dice, keyed by slot and side, under one hidden root,
 * and draws each into its own RenderTexture with a single disabled camera. Callers either call
 * Render directly or queue work with Request and flush it with Tick, and Dispose destroys the
 * hidden objects and textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace BraleMex
{
    /// <summary>
    /// Uygulamanın sürüm ve derleme bilgilerini barındıran merkezi yapılandırma sınıfı.
    /// </summary>
    public static class AppVersionConfig
    {
        public const string Version = "0.11.4";
        /// <summary>
        /// Local build number; an update is offered only when the platform's remote build code is
        /// strictly greater than this value.
        /// </summary>
        public const int BuildCode = 26;
        /// <summary>
        /// Must equal the manifest's urunId exactly, with the same case, or evaluation stops with
        /// an error.
        /// </summary>
        public const string ProductId = "dunyaklasik";
        public const string DisplayName = "Dunya Klasik";
        /// <summary>
        /// Checked against the Android block's paketAdi, and only when evaluating for mobile.
        /// </summary>
        public const string PackageName = "com.bralemex.dunyaklasik";
        /// <summary>
        /// Used by CheckForUpdatesCoroutine when it is given a null or empty URL.
        /// </summary>
        public const string DefaultManifestUrl = "https://updates.example/surum.json";
        /// <summary>
        /// Compared with the manifest's minUyumluProtokol; a larger minimum sets
        /// requiresProtocolUpdate without changing the status.
        /// </summary>
        public const int ProtocolVersion = 5;

        /// <summary>
        /// With the current constants this yields "v0.11.4 (Derleme 26)".
        /// </summary>
        public static string FullVersionString => $"v{Version} (Derleme {BuildCode})";
    }

    /// <summary>
    /// Android platformuna ait güncelleme bilgilerini tutan veri sınıfı.
    /// </summary>
    [Serializable]
    public class RemotePlatformAndroid
    {
        /// <summary>
        /// JsonUtility fills these public fields by matching JSON keys to field names exactly;
        /// absent keys leave null strings and zero numbers, which EvaluateManifest treats as
        /// missing.
        /// </summary>
        public string paketAdi;
        /// <summary>
        /// Must be positive; on mobile it is the remote build compared with the local build code.
        /// </summary>
        public int versionCode;
        public string sha256;
        /// <summary>
        /// Becomes targetUrl on mobile and must be an HTTPS URL when an update is offered.
        /// </summary>
        public string testerUrl;
    }

    /// <summary>
    /// Windows platformuna ait güncelleme bilgilerini tutan veri sınıfı.
    /// </summary>
    [Serializable]
    public class RemotePlatformWindows
    {
        public string surum;
        /// <summary>
        /// Must be positive; on desktop it is the remote build compared with the local build code.
        /// </summary>
        public int buildCode;
        public string sha256;
        /// <summary>
        /// Becomes targetUrl, and also packageUrl when paketUrl is empty.
        /// </summary>
        public string indirmeUrl;
        public string setupUrl;
        public string setupSha256;
        public long setupBoyut;
        public string paketUrl;
        /// <summary>
        /// When empty, packageSha256 falls back to this block's plain sha256 field.
        /// </summary>
        public string paketSha256;
        public long paketBoyut;
        public int guncelleyiciSemaSurumu;
    }

    /// <summary>
    /// Sürüm yönetim manifestinin tamamını barındıran veri sınıfı.
    /// </summary>
    [Serializable]
    public class RemoteReleaseManifest
    {
        /// <summary>
        /// Required, and must equal AppVersionConfig.ProductId; it is checked before any other
        /// field is read.
        /// </summary>
        public string urunId;
        public string urunAdi;
        public string surum;
        public int buildKodu;
        public int protokol;
        /// <summary>
        /// A value above ProtocolVersion flags requiresProtocolUpdate.
        /// </summary>
        public int minUyumluProtokol;
        public string yayinZamani;
        public string not;
        /// <summary>
        /// Only one of the two platform blocks is read, chosen by the isMobile argument, and the
        /// chosen one must be present.
        /// </summary>
        public RemotePlatformAndroid android;
        public RemotePlatformWindows windows;
    }

    /// <summary>
    /// Güncelleme kontrol sonuçlarını tutan model sınıfı.
    /// </summary>
    public class UpdateCheckResult
    {
        public UpdateCheckStatus status;
        /// <summary>
        /// Defaults come from AppVersionConfig, so error results built without EvaluateManifest
        /// still report the running version.
        /// </summary>
        public string localVersion = AppVersionConfig.Version;
        public int localBuildCode = AppVersionConfig.BuildCode;
        /// <summary>
        /// Strings default to empty rather than null, and EvaluateManifest coalesces manifest nulls
        /// to empty, so readers need no null checks.
        /// </summary>
        public string remoteVersion = "";
        public int remoteBuildCode = 0;
        public string notes = "";
        public string targetUrl = "";
        public string packageUrl = "";
        public string packageSha256 = "";
        public long packageSize;
        public string setupUrl = "";
        public string setupSha256 = "";
        public long setupSize;
        public int updaterSchemaVersion;
        /// <summary>
        /// Set independently of status, so a result can be UpToDate or UpdateAvailable and still
        /// require a protocol update.
        /// </summary>
        public bool requiresProtocolUpdate;
        public string errorMessage = "";
        /// <summary>
        /// Stays null unless the product ID matched.
        /// </summary>
        public RemoteReleaseManifest manifest;
    }

    /// <summary>
    /// Sürüm güncelleme kontrolü servisi.
    /// </summary>
    public static class VersionCheckService
    {
        public static bool IsValidHttpsUri(string url)
        {
            // Accepts only absolute URLs with the https scheme and a non-empty host; a relative
            // path or an http link both return false.
            if (string.IsNullOrEmpty(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>
        /// Ham JSON metnini çözümler ve ürün ID, protokol ve platform kriterlerine göre sonuç üretir.
        /// </summary>
        public static UpdateCheckResult EvaluateManifest(string json,
            string currentVersion = AppVersionConfig.Version, int currentBuildCode = AppVersionConfig.BuildCode,
            bool isMobile = false)
        {
            // The passed version and build replace the field defaults, so the result reports the
            // numbers that were actually compared.
            var result = new UpdateCheckResult
            {
                localVersion = currentVersion,
                localBuildCode = currentBuildCode
            };

            if (string.IsNullOrEmpty(json))
            {
                result.status = UpdateCheckStatus.Error;
                result.errorMessage = "Güncelleme yanıtı boş.";
                return result;
            }

            RemoteReleaseManifest manifest;
            try
            {
                // JsonUtility throws on malformed text; missing keys do not throw but leave
                // defaults, which the checks below catch.
                manifest = JsonUtility.FromJson<RemoteReleaseManifest>(json);
            }
            catch (Exception ex)
            {
                result.status = UpdateCheckStatus.Error;
                result.errorMessage = "Güncelleme manifesti çözümlenemedi: " + ex.Message;
                return result;
            }

            // Also rejects JSON that parses but lacks urunId, such as an empty object.
            if (manifest == null || string.IsNullOrEmpty(manifest.urunId))
            {
                result.status = UpdateCheckStatus.Error;
                result.errorMessage = "Geçersiz güncelleme manifesti (ürün ID eksik).";
                return result;
            }

            if (manifest.urunId != AppVersionConfig.ProductId)
            {
                result.status = UpdateCheckStatus.Error;
                result.errorMessage = $"Uyuşmayan ürün kimliği: {manifest.urunId} (beklenen: {AppVersionConfig.ProductId})";
                return result;
            }

            result.manifest = manifest;
            result.remoteVersion = manifest.surum ?? "";
            result.notes = manifest.not ?? "";

            // Does not stop evaluation; the build comparison still runs.
            if (manifest.minUyumluProtokol > AppVersionConfig.ProtocolVersion)
            {
                result.requiresProtocolUpdate = true;
            }

            int remoteBuild;
            string url;

            if (isMobile)
            {
                if (manifest.android == null)
                {
                    result.status = UpdateCheckStatus.Error;
                    result.errorMessage = "Manifestte Android platform bilgisi (android bloğu) bulunamadı.";
                    return result;
                }

                if (string.IsNullOrEmpty(manifest.android.paketAdi) ||
                    manifest.android.paketAdi != AppVersionConfig.PackageName)
                {
                    result.status = UpdateCheckStatus.Error;
                    // An absent paketAdi produces this message with empty quotes.
                    result.errorMessage = $"Android paket adı uyuşmazlığı: '{manifest.android.paketAdi}' (beklenen: '{AppVersionConfig.PackageName}').";
                    return result;
                }

                // Zero here means the key was absent or zero in the JSON, since JsonUtility leaves
                // ints at 0.
                if (manifest.android.versionCode <= 0)
                {
                    result.status = UpdateCheckStatus.Error;
                    result.errorMessage = $"Geçersiz Android versionCode: {manifest.android.versionCode}. Pozitif bir tamsayı bekleniyor.";
                    return result;
                }

                remoteBuild = manifest.android.versionCode;
                url = manifest.android.testerUrl;
            }
            else
            {
                if (manifest.windows == null)
                {
                    result.status = UpdateCheckStatus.Error;
                    result.errorMessage = "Manifestte Windows platform bilgisi (windows bloğu) bulunamadı.";
                    return result;
                }

                if (manifest.windows.buildCode <= 0)
                {
                    result.status = UpdateCheckStatus.Error;
                    result.errorMessage = $"Geçersiz Windows buildCode: {manifest.windows.buildCode}. Pozitif bir tamsayı bekleniyor.";
                    return result;
                }

                remoteBuild = manifest.windows.buildCode;
                url = manifest.windows.indirmeUrl;
                // Setup and package details are copied only on the desktop path; on mobile they
                // keep their empty defaults.
                result.setupUrl = manifest.windows.setupUrl ?? "";
                result.setupSha256 = manifest.windows.setupSha256 ?? "";
                result.setupSize = manifest.windows.setupBoyut;
                // Example: with paketUrl empty and indirmeUrl set, packageUrl equals indirmeUrl;
                // with both empty it is an empty string.
                result.packageUrl = string.IsNullOrEmpty(manifest.windows.paketUrl) ? (url ?? "") : manifest.windows.paketUrl;
                result.packageSha256 = string.IsNullOrEmpty(manifest.windows.paketSha256) ? (manifest.windows.sha256 ?? "") : manifest.windows.paketSha256;
                result.packageSize = manifest.windows.paketBoyut;
                result.updaterSchemaVersion = manifest.windows.guncelleyiciSemaSurumu;
            }

            result.remoteBuildCode = remoteBuild;
            result.targetUrl = url ?? "";

            // Strictly greater: with local build 26, remote 27 offers an update while 26 or 25
            // reports UpToDate. The URL is checked only on this branch, so an up-to-date result
            // can carry an empty or non-HTTPS targetUrl.
            if (remoteBuild > currentBuildCode)
            {
                if (!IsValidHttpsUri(url))
                {
                    result.status = UpdateCheckStatus.Error;
                    result.errorMessage = $"Güncelleme bağlantısı geçersiz veya eksik: '{url}'. Geçerli bir HTTPS bağlantısı zorunludur.";
                    return result;
                }

                result.status = UpdateCheckStatus.UpdateAvailable;
            }
            else
            {
                result.status = UpdateCheckStatus.UpToDate;
            }

            return result;
        }

        /// <summary>
        /// Manifest dosyasını asenkron olarak çeker ve değerlendirir.
        /// Bağlantı koparsa hızlı zaman aşımı dolar ve çökme engellenerek ağ hatası döner.
        /// </summary>
        public static IEnumerator CheckForUpdatesCoroutine(string manifestUrl, bool isMobile, Action<UpdateCheckResult> onComplete, int timeoutSeconds = 5)
        {
            // Null or empty falls back to the built-in manifest address.
            if (string.IsNullOrEmpty(manifestUrl))
            {
                manifestUrl = AppVersionConfig.DefaultManifestUrl;
            }

            // The using block disposes the request after the callback returns; the callback
            // receives only the result object, never the request.
            using (UnityWebRequest req = UnityWebRequest.Get(manifestUrl))
            {
                // UnityWebRequest.timeout is in seconds, and 0 means no timeout.
                req.timeout = timeoutSeconds;
                // Suspends until the request finishes or times out; this works only when the
                // enumerator is driven by StartCoroutine.
                yield return req.SendWebRequest();

                // Connection failures, timeouts and HTTP error codes all land here; the error
                // result keeps the default local version fields.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    var errResult = new UpdateCheckResult
                    {
                        status = UpdateCheckStatus.Error,
                        errorMessage = "Sunucuya bağlanılamadı (" + req.error + ")"
                    };
                    onComplete?.Invoke(errResult);
                }
                else
                {
                    // Only isMobile is passed, so the comparison uses the compiled
                    // AppVersionConfig version and build code.
                    UpdateCheckResult res = EvaluateManifest(req.downloadHandler.text, isMobile: isMobile);
                    onComplete?.Invoke(res);
                }
            }
        }
    }

    /// <summary>Offscreen 3D die renderer.
    /// The six faces are calibrated against the model's pip submesh.
    /// </summary>
    public sealed class AtlasDiceStage : IDisposable
    {
        /// <summary>
        /// Per-key state for one die: its pivot, its own texture, face normals in pivot space, and
        /// the timing used to throttle renders and animate settling.
        /// </summary>
        private sealed class Die
        {
            public Transform pivot;
            public RenderTexture target;
            /// <summary>
            /// Indexed 1 to 6 by pip count; index 0 stays unused.
            /// </summary>
            public Vector3[] normals;
            public bool rolling;
            /// <summary>
            /// Time of the last state change; the settle animation and render skipping both measure
            /// from it.
            /// </summary>
            public float changedAt;
            /// <summary>
            /// Rotation at the moment of change, the start point of the settle slerp.
            /// </summary>
            public Quaternion settleFrom;
            /// <summary>
            /// -100 marks never rendered or forced to redraw; Request treats anything above -90 as
            /// a real render.
            /// </summary>
            public float lastRender = -100f;
            /// <summary>
            /// -1 makes the first Render call count as a state change.
            /// </summary>
            public int face = -1;
        }

        private readonly GameObject root;
        private readonly Camera camera;
        private readonly Material ivory;
        private readonly Material graphite;
        /// <summary>
        /// Keys 0 to 2 are slots of one side and 3 to 5 of the other, so at most six dice exist.
        /// </summary>
        private readonly Dictionary<int, Die> dice = new Dictionary<int, Die>();
        /// <summary>
        /// Holds only the latest request per key; entries are overwritten and removed only by
        /// Dispose.
        /// </summary>
        private readonly Dictionary<int, RequestData> requests = new Dictionary<int, RequestData>();
        private bool disposed;

        public int CachedDiceCount => dice.Count;
        /// <summary>
        /// False when Unity runs with a null graphics device, in which case Render returns null.
        /// </summary>
        public static bool Supported => UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        public AtlasDiceStage()
        {
            root = new GameObject("Atlas dice studio") { hideFlags = HideFlags.HideAndDontSave };
            root.transform.position = new Vector3(0f, -10000f, 0f);
            camera = new GameObject("Atlas dice camera").AddComponent<Camera>();
            camera.gameObject.hideFlags = HideFlags.HideAndDontSave;
            camera.transform.SetParent(root.transform, false);
            // Disabled so it draws only when Render calls camera.Render explicitly.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.orthographic = true;
            // A half-height of 1.8 shows a 3.6-unit square on the square textures, leaving a
            // margin around a die scaled to 2 units.
            camera.orthographicSize = 1.8f;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 20f;
            // int.MinValue has only bit 31 set, so the camera draws only layer 31, the layer
            // Create assigns to every die part.
            camera.cullingMask = int.MinValue;
            camera.allowHDR = false;
            camera.allowMSAA = true;
            Shader shader = Resources.Load<Shader>("Atlas/Models/AtlasDice");
            if (shader == null) throw new InvalidOperationException("Atlas dice shader missing");
            ivory = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = new Color32(244, 239, 227, 255) };
            graphite = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = new Color32(35, 43, 55, 255) };
        }

        /// <summary>
        /// Loads the model variant for the side, measures its face normals, assigns materials,
        /// scales it to 2 units, centres it on a new pivot and allocates its texture. Throws if the
        /// model or its pip submesh is missing.
        /// </summary>
        private Die Create(int key, bool attacker)
        {
            GameObject resource = Resources.Load<GameObject>("Atlas/Models/atlas_die_" + (attacker ? "ivory" : "graphite"));
            if (resource == null) throw new InvalidOperationException("Atlas FBX missing");
            Transform pivot = new GameObject("Die " + key).transform;
            pivot.SetParent(root.transform, false);
            // Dice sit 10 units apart on x, so a 3.6-unit view centred on one die never reaches
            // its neighbours.
            pivot.localPosition = new Vector3(key * 10f, 0f, 0f);
            GameObject instance = UnityEngine.Object.Instantiate(resource, pivot, false);
            instance.hideFlags = HideFlags.HideAndDontSave;
            foreach (Transform child in instance.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = 31;
                child.gameObject.hideFlags = HideFlags.HideAndDontSave;
            }
            // The pivot sits above the imported FBX, so the face normals
            // are measured in the pivot's local space.
            MeshFilter mesh = instance.GetComponentInChildren<MeshFilter>();
            Vector3[] normals = FaceNormals(mesh.sharedMesh, mesh.transform, pivot);
            foreach (MeshRenderer renderer in instance.GetComponentsInChildren<MeshRenderer>())
            {
                // Material order follows submesh order, and submesh 1 is the pip submesh read by
                // FaceNormals, so the flag swaps body and pip colours.
                renderer.sharedMaterials = attacker ? new[] { ivory, graphite } : new[] { graphite, ivory };
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // World-space bounds, taken before scaling.
            Bounds bounds = mesh.GetComponent<Renderer>().bounds;
            float width = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Orthographic +/-1 is the cube's face diameter, not its diagonal corner radius.
            float scale = 2f / width;
            // Example: a model 0.5 units wide gets scale 4, so its largest side becomes 2 units.
            instance.transform.localScale *= scale;
            Vector3 origin = instance.transform.position;
            // Scaling about the instance origin moves the bounds centre to origin + (centre -
            // origin) * scale; this shift puts that point on the pivot.
            instance.transform.position += pivot.position - (origin + (bounds.center - origin) * scale);
            // 256x256 with a 16-bit depth buffer and 2x multisampling, one texture per die.
            RenderTexture target = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32)
            { hideFlags = HideFlags.HideAndDontSave, antiAliasing = 2 };
            target.Create();
            Die die = new Die { pivot = pivot, target = target, normals = normals };
            dice.Add(key, die);
            return die;
        }

        /// <summary>
        /// Counts distinct pip vertices per face to learn which axis carries which pip count. Each
        /// pip vertex goes to the signed axis of its largest offset from the bounds centre, and
        /// counts are divided by the smallest non-zero count: if the one-pip face has 8 vertices, a
        /// face with 24 is face 3. Each axis is then expressed in the parent's local space.
        /// </summary>
        public static Vector3[] FaceNormals(Mesh mesh, Transform meshTransform, Transform parent)
        {
            if (mesh.subMeshCount < 2) throw new InvalidOperationException("Dice pip submesh missing");
            Vector3[] vertices = mesh.vertices;
            int[] counts = new int[6];
            Vector3[] directions = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            // The HashSet counts each shared vertex once, not once per triangle.
            foreach (int index in new HashSet<int>(mesh.GetTriangles(1)))
            {
                Vector3 point = vertices[index] - mesh.bounds.center;
                int axis = Mathf.Abs(point.x) > Mathf.Abs(point.y) ? 0 : 2;
                if (Mathf.Abs(point.z) > Mathf.Abs(axis == 0 ? point.x : point.y)) axis = 4;
                float value = axis == 0 ? point.x : (axis == 2 ? point.y : point.z);
                // A negative component moves to the odd entry, matching the +/- pairs in the
                // directions array.
                if (value < 0f) axis++;
                counts[axis]++;
            }
            int unit = int.MaxValue;
            // Zero counts are skipped; a face without pips then rounds to 0 and fails calibration
            // below.
            foreach (int count in counts) if (count > 0) unit = Math.Min(unit, count);
            Vector3[] normals = new Vector3[7];
            for (int axis = 0; axis < 6; axis++)
            {
                int face = Mathf.RoundToInt(counts[axis] / (float)unit);
                // Rejects counts that don't round to 1..6, or two axes rounding to the same face.
                if (face < 1 || face > 6 || normals[face] != Vector3.zero) throw new InvalidOperationException("Dice face calibration failed");
                normals[face] = parent.InverseTransformDirection(meshTransform.TransformDirection(directions[axis])).normalized;
            }
            return normals;
        }

        /// <summary>
        /// Returns the die's texture, or null after Dispose or without graphics. A change of face
        /// or rolling restarts timing; while animating it redraws at most 30 times a second, and
        /// once the settled pose is drawn it stops redrawing.
        /// </summary>
        public Texture Render(int slot, bool attacker, int face, bool rolling, bool reducedMotion, float now)
        {
            if (disposed || !Supported) return null;
            // Slot is clamped to 0..2, so slot 5 on the second side gives key 5 and slot -1 on the
            // first gives 0.
            int key = Mathf.Clamp(slot, 0, 2) + (attacker ? 0 : 3);
            if (!dice.TryGetValue(key, out Die die)) die = Create(key, attacker);
            // Out-of-range faces clamp: 0 shows 1 and 9 shows 6.
            face = Mathf.Clamp(face, 1, 6);
            if (die.rolling != rolling || die.face != face)
            {
                bool wasRolling = die.rolling;
                die.settleFrom = die.pivot.localRotation;
                die.changedAt = now;
                die.lastRender = -100f;
                die.face = face;
                die.rolling = rolling;
                // Stopping from rest, or with reduced motion, backdates the change past the 0.24 s
                // settle window so the die snaps straight to its face.
                if (!rolling && (!wasRolling || reducedMotion)) die.changedAt = now - .25f;
            }
            // Animating covers rolling and the 0.24 s settle after a change, and never applies
            // under reduced motion.
            bool animating = !reducedMotion && (rolling || now - die.changedAt < .24f);
            // Example: with the last render at 1.00, a call at 1.02 is only 0.02 s later, below
            // 1/30 s, and returns the old texture.
            if (animating && now - die.lastRender < 1f / 30f) return die.target;
            // Once a frame after the settle window has been drawn the pose is final, so the cached
            // texture is returned.
            if (!animating && die.lastRender > die.changedAt + .24f) return die.target;
            // FromToRotation turns the chosen face's normal to -z, toward the camera at z -8; the
            // left-multiplied Euler tilt then also shows neighbouring faces.
            Quaternion final = Quaternion.Euler(16f, -20f, 8f) * Quaternion.FromToRotation(die.normals[face], Vector3.back);
            if (!reducedMotion && rolling)
            {
                float t = now - die.changedAt;
                // Spin grows with time since the change and is offset per key so the dice don't
                // turn in step; the bounce lifts the die by at most 0.2 units.
                die.pivot.localRotation = Quaternion.Euler(t * 650f + key * 43f, t * 820f + key * 71f, t * 330f) * final;
                die.pivot.localPosition = new Vector3(key * 10f, Mathf.Abs(Mathf.Sin(t * 8f + key)) * .2f, 0f);
            }
            else
            {
                // SmoothStep clamps its input, so a backdated changedAt yields exactly the final
                // pose.
                die.pivot.localRotation = reducedMotion ? final : Quaternion.Slerp(die.settleFrom, final, Mathf.SmoothStep(0f, 1f, (now - die.changedAt) / .24f));
                die.pivot.localPosition = new Vector3(key * 10f, 0f, 0f);
            }
            // Places the shared camera 8 units in front of this die, within the 20-unit far plane.
            camera.transform.localPosition = new Vector3(key * 10f, 0f, -8f);
            camera.transform.localRotation = Quaternion.identity;
            // camera.Render changes the active render texture and viewport; the finally block
            // restores both, and the GL matrix, even if rendering throws.
            RenderTexture previous = RenderTexture.active;
            GL.PushMatrix();
            try { camera.targetTexture = die.target; camera.Render(); }
            finally
            {
                camera.targetTexture = null;
                RenderTexture.active = previous;
                GL.PopMatrix();
                GL.Viewport(new Rect(0f, 0f, previous != null ? previous.width : Screen.width, previous != null ? previous.height : Screen.height));
            }
            // Stamped after drawing, so the throttles above compare against this render.
            die.lastRender = now;
            return die.target;
        }

        /// <summary>Records a render request and returns the cached texture when it already matches.</summary>
        public Texture Request(int slot, bool attacker, int face, bool rolling, bool reduced, float now)
        {
            // Same key mapping as Render.
            int key = Mathf.Clamp(slot, 0, 2) + (attacker ? 0 : 3);
            requests[key] = new RequestData { slot = slot, attacker = attacker, face = face, rolling = rolling, reduced = reduced, at = now };
            // Returns the texture only if the die has been drawn at least once and matches the
            // requested face and rolling state; otherwise null until Tick renders it.
            return dice.TryGetValue(key, out Die die) && die.lastRender > -90f && die.face == Mathf.Clamp(face, 1, 6) && die.rolling == rolling ? die.target : null;
        }

        /// <summary>
        /// Renders each request made within the last 0.2 s at time now; older entries stay in the
        /// dictionary and are skipped.
        /// </summary>
        public void Tick(float now)
        {
            // Only recent requests are rendered.
            foreach (RequestData data in requests.Values)
                if (now - data.at < .2f) Render(data.slot, data.attacker, data.face, data.rolling, data.reduced, now);
        }

        private static void Release(UnityEngine.Object item)
        {
            // Unity's overloaded null check also treats already destroyed objects as null.
            if (item == null) return;
            // Destroy is deferred and meant for play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(item); else UnityEngine.Object.DestroyImmediate(item);
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing and makes Render return null
            // afterwards.
            if (disposed) return;
            disposed = true;
            // RenderTexture.Release frees the texture's GPU memory before the object itself is
            // destroyed.
            foreach (Die die in dice.Values) { die.target.Release(); Release(die.target); }
            // Destroying root also destroys the pivots and model instances parented beneath it.
            dice.Clear(); requests.Clear(); Release(ivory); Release(graphite); Release(camera.gameObject); Release(root);
        }

        /// <summary>
        /// Captures Request's arguments plus the time, so Tick can replay them.
        /// </summary>
        private struct RequestData { public int slot, face; public bool attacker, rolling, reduced; public float at; }
    }
}
