/*
 * Fills a codex panel with one CodexEnemyUI per enemy in StateManager.EnemyData, each instantiated
 * from enemyPrefab under content. Refresh builds the entries only while the list is empty and then
 * refreshes each one, so later calls reuse the existing entries.
 */
using System.Collections.Generic;
using UnityEngine;

public class CodexEnemiesPanel : MonoBehaviour, CodexPanel
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject enemyPrefab;

    private readonly List<CodexEnemyUI> enemies = new List<CodexEnemyUI>();

    public void Refresh()
    {
        if (content == null || enemyPrefab == null)
        {
            Debug.LogError("CodexEnemiesPanel needs content and enemy prefab references.");
            return;
        }

        // If a build produced no entries, the next Refresh clears content and tries again.
        if (enemies.Count == 0)
        {
            BuildEnemies();
        }

        for (int i = 0; i < enemies.Count; i++)
        {
            enemies[i].Refresh();
        }
    }

    private void BuildEnemies()
    {
        ClearContent();

        List<Enemy> enemyData = StateManager.EnemyData?.Enemies;
        if (enemyData == null)
        {
            return;
        }

        for (int i = 0; i < enemyData.Count; i++)
        {
            Enemy enemy = enemyData[i];
            // Null entries and EnemyType.None are skipped and get no UI.
            if (enemy == null || enemy.type == EnemyType.None)
            {
                continue;
            }

            CodexEnemyUI ui = Instantiate(enemyPrefab, content).GetComponent<CodexEnemyUI>();
            if (ui == null)
            {
                Debug.LogError(enemyPrefab.name + " needs a CodexEnemyUI component.");
                continue;
            }

            ui.Init(enemy.type);
            enemies.Add(ui);
        }
    }

    private void ClearContent()
    {
        enemies.Clear();

        // Walks the children from last to first. Unity's Destroy takes effect at the end of the
        // frame.
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
    }
}
