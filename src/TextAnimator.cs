/*
 * Makes each visible glyph of a TMP text bob on a sine wave by offsetting the mesh vertices every
 * LateUpdate. An undeformed copy of the vertices is taken whenever the text changes, and each
 * update writes source + offset into the live mesh, so offsets never build up. Updates are limited
 * to updatesPerSecond and skipped while the canvas renderer is culled. OnDisable writes the copy
 * back so the text is left undistorted.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public sealed class TextAnimator : MonoBehaviour {
    /// <summary>
    /// amplitude is the peak vertical offset in mesh units. frequency is in radians per second of
    /// game time, and waveSpacing is the extra phase per unit of glyph x position.
    /// </summary>
    [SerializeField] float amplitude = 5f;
    [SerializeField] float frequency = 2f;
    [SerializeField] float waveSpacing = 0.5f;
    /// <summary>
    /// The minimum of 1 keeps the 1/updatesPerSecond interval finite.
    /// </summary>
    [SerializeField, Min(1f)] float updatesPerSecond = 30f;

    TMP_Text textComponent;
    /// <summary>
    /// Undeformed vertex copies for each material. They are rebuilt whenever the text changes,
    /// because the live mesh holds offset vertices.
    /// </summary>
    TMP_MeshInfo[] sourceMeshInfo;
    bool sourceMeshIsDirty = true;
    float nextUpdateTime;

    void Awake() => textComponent = GetComponent<TMP_Text>();

    void OnEnable() {
        // Inspector'da metin değişince dirty flag set et
        TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        // The first LateUpdate after enabling always takes a fresh copy, because the text may have
        // changed while disabled.
        sourceMeshIsDirty = true;
    }

    void OnDisable() {
        TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
        RestoreSourceMesh();
    }

    void LateUpdate() {
        if (textComponent == null || !textComponent.isActiveAndEnabled || amplitude == 0f || frequency == 0f)
            return;

        // Canvas off-screen ise atla (cull check)
        if (textComponent is TextMeshProUGUI tmpg &&
            tmpg.canvasRenderer != null && tmpg.canvasRenderer.cull)
            return;

        // Metin değişmediyse ve zaman dolmadıysa mesh'e dokunma
        if (!sourceMeshIsDirty && Time.unscaledTime < nextUpdateTime)
            return;

        // At 30 updates per second, the next update comes about 0.033 seconds of unscaled time
        // later. A dirty mesh skips the wait.
        nextUpdateTime = Time.unscaledTime + (1f / updatesPerSecond);

        if (sourceMeshIsDirty || sourceMeshInfo == null) {
            RefreshSourceMesh();
        }

        TMP_TextInfo textInfo = textComponent.textInfo;
        if (sourceMeshInfo == null || textInfo.characterCount == 0)
            return;

        // The phase follows scaled Time.time, so with timeScale at 0 updates continue but the wave
        // stands still.
        float wave = Time.time * frequency;

        for (int i = 0; i < textInfo.characterCount; i++) {
            TMP_CharacterInfo character = textInfo.characterInfo[i];
            if (!character.isVisible)
                continue;

            int materialIndex = character.materialReferenceIndex;
            int vertexIndex = character.vertexIndex;
            Vector3[] srcVertices = sourceMeshInfo[materialIndex].vertices;
            Vector3[] dstVertices = textInfo.meshInfo[materialIndex].vertices;

            // The phase is taken from the glyph's first vertex only, so the whole quad moves
            // rigidly. A glyph at x = 10 with spacing 0.5 is 5 radians ahead of one at x = 0.
            float yOffset = Mathf.Sin(wave + srcVertices[vertexIndex].x * waveSpacing) * amplitude;
            Vector3 offset = new Vector3(0f, yOffset, 0f);

            // TMP draws each glyph as a quad of four consecutive vertices starting at vertexIndex,
            // and all four get the same offset.
            dstVertices[vertexIndex] = srcVertices[vertexIndex] + offset;
            dstVertices[vertexIndex + 1] = srcVertices[vertexIndex + 1] + offset;
            dstVertices[vertexIndex + 2] = srcVertices[vertexIndex + 2] + offset;
            dstVertices[vertexIndex + 3] = srcVertices[vertexIndex + 3] + offset;
        }

        textComponent.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
    }

    /// <summary>
    /// Mesh gizlenmeden/show edilmeden önce temiz vertex verisini kaydet.
    /// </summary>
    void RefreshSourceMesh() {
        // Regenerates the mesh before copying, so the copy holds undeformed positions for the
        // current text.
        textComponent.ForceMeshUpdate(ignoreInactive: false, forceTextReParsing: false);
        sourceMeshInfo = textComponent.textInfo.CopyMeshInfoVertexData();
        sourceMeshIsDirty = false;
    }

    /// <summary>
    /// TEXT_CHANGED_EVENT fires for every TMP object, so only changes to this component mark the
    /// copy dirty.
    /// </summary>
    void OnTextChanged(Object changedObject) {
        if (changedObject == textComponent)
            sourceMeshIsDirty = true;
    }

    void RestoreSourceMesh() {
        if (textComponent == null || sourceMeshInfo == null || textComponent.textInfo == null)
            return;

        TMP_MeshInfo[] currentMeshInfo = textComponent.textInfo.meshInfo;
        // Both loops stop at the shorter length in case the text's mesh changed size since the
        // copy was taken.
        int materialCount = Mathf.Min(sourceMeshInfo.Length, currentMeshInfo.Length);

        for (int materialIndex = 0; materialIndex < materialCount; materialIndex++) {
            Vector3[] sourceVertices = sourceMeshInfo[materialIndex].vertices;
            Vector3[] currentVertices = currentMeshInfo[materialIndex].vertices;
            int vertexCount = Mathf.Min(sourceVertices.Length, currentVertices.Length);

            for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                currentVertices[vertexIndex] = sourceVertices[vertexIndex];
        }

        textComponent.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
    }
}
