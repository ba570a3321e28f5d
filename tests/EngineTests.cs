/*
 * Exercises engine behaviour the game relies on, stepping time by hand with EngineLoop. The tests
 * cover popup fade-in and delayed destroy, pooled copies with remapped references, coroutine waits
 * under time scale and destruction, and 2D trigger enter and exit plus Radar lookup. Each test
 * boots a Game for the scene and builds its own objects.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The engine's runtime rules, seen through the game's own classes on the booted scene.</summary>
    public class EngineTests
    {
        [Fact]
        public void PopupFadesInThenCloseDestroysItAndGetMakesANewOne()
        {
            using var game = new Game();
            var popup = Viewers.Popups.NewGamePopup();
            popup.Show();
            // Show starts at alpha 0; 0.125 s in, the fade is part way, between 0.5 and 0.9, and
            // by 0.275 s it is fully opaque.
            Assert.Equal(0f, popup.canvasGroup.alpha, 3);
            EngineLoop.Run(0.125f);
            Assert.InRange(popup.canvasGroup.alpha, 0.5f, 0.9f);
            EngineLoop.Run(0.15f);
            Assert.Equal(1f, popup.canvasGroup.alpha);

            popup.Close();
            // Close keeps the popup registered 0.2 s in and destroys it by 0.3 s; popup == null
            // uses Unity's overloaded check for destroyed objects.
            EngineLoop.Run(0.2f);
            Assert.False(Viewers.IsNull(ViewerType.NewGamePopup));
            EngineLoop.Run(0.1f);
            Assert.True(popup == null);
            Assert.True(Viewers.IsNull(ViewerType.NewGamePopup));
            // Asking again after destruction builds a new instance rather than reviving the old
            // one.
            var fresh = Viewers.Popups.NewGamePopup();
            Assert.True(fresh != null);
            Assert.NotSame(popup, fresh);
        }

        [Fact]
        public void PoolHandsOutCopiesWhoseReferencesPointIntoTheCopy()
        {
            using var game = new Game();
            var prefab = EngineLoop.CreatePrefab("Loot", typeof(DropItem));
            var icon = EngineLoop.CreatePrefabChild(prefab.transform, "icon", typeof(SpriteRenderer));
            prefab.GetComponent<DropItem>().icon = icon.GetComponent<SpriteRenderer>();
            var pool = new GameObject("LootPool").AddComponent<PoolObject>();
            pool.prefab = prefab;
            // Two pooled copies; the prefab's icon field points at its own child, and each copy
            // must point at its own child instead.
            pool.poolCount = 2;

            var first = pool.GetObjFromPool<DropItem>();
            first.gameObject.SetActive(true);
            // The first copy is active, so the pool hands out a different one.
            var second = pool.GetObjFromPool<DropItem>();
            Assert.NotSame(first, second);
            Assert.Same(first.transform, first.icon.transform.parent);
            Assert.NotSame(prefab.GetComponent<DropItem>().icon, first.icon);

            // Deactivating the first copy makes it the next one handed out.
            first.gameObject.SetActive(false);
            Assert.Same(first, pool.GetObjFromPool<DropItem>());
        }

        [Fact]
        public void WaitForSecondsFollowsGameTimeAndStopsWithItsObject()
        {
            using var game = new Game();
            var host = new GameObject("Waiter").AddComponent<DropItem>();
            int? resumedAt = null;
            // Counts the frames between the start and the resume of a 2 s wait.
            IEnumerator Wait()
            {
                int start = Time.frameCount;
                yield return new WaitForSeconds(2f);
                resumedAt = Time.frameCount - start;
            }

            host.StartCoroutine(Wait());
            EngineLoop.Run(1.9f);
            Assert.Null(resumedAt);
            EngineLoop.Run(0.2f);
            // 2.1 s after the start it has resumed after about 120 frames, so each step is about
            // 1/60 s.
            Assert.InRange(resumedAt.Value, 119, 121);

            resumedAt = null;
            // At scale 2 the 2 s of game time pass in about 1 s, about 60 frames; the scale stays
            // 2 for the next part.
            Time.timeScale = 2f;
            host.StartCoroutine(Wait());
            EngineLoop.Run(1.1f);
            Assert.InRange(resumedAt.Value, 59, 61);

            resumedAt = null;
            host.StartCoroutine(Wait());
            // Destroying the host stops its coroutine, so even 3 s later it never resumes.
            Object.Destroy(host.gameObject);
            EngineLoop.Run(3f);
            Assert.Null(resumedAt);
        }

        static Mob SpawnMob(Vector3 position)
        {
            // Builds a bare mob on the Mob layer with a 0.2 radius collider, a Rigidbody2D and
            // 1000 HP.
            var go = new GameObject("Mob");
            go.layer = LayerMask.NameToLayer("Mob");
            go.transform.position = position;
            go.AddComponent<CircleCollider2D>().radius = 0.2f;
            go.AddComponent<Rigidbody2D>();
            var mob = go.AddComponent<Mob>();
            mob.OverrideRuntimeHP(1000f);
            return mob;
        }

        [Fact]
        public void TriggersFireOnceOnEnterAndOnExitAndRadarFindsMobsInItsRadius()
        {
            using var game = new Game();
            var hover = new GameObject("Hover");
            hover.transform.position = new Vector3(10f, 0f, 0f);
            var circle = hover.AddComponent<CircleCollider2D>();
            circle.isTrigger = true;
            circle.radius = 0.5f;
            var attacker = hover.AddComponent<HoverAttacker>();
            attacker.isSimulation = true;
            var mob = SpawnMob(new Vector3(13f, 0f, 0f));
            // At x = 13 the mob is 3 away, beyond 0.5 + 0.2, so one step records no overlap.
            EngineLoop.Step();
            Assert.Empty(attacker.hoverMobs);

            mob.transform.position = new Vector3(10.3f, 0f, 0f);
            // At 10.3 the centres are 0.3 apart, inside 0.7, so entering adds the mob once.
            EngineLoop.Step();
            Assert.Equal(new[] { mob }, attacker.hoverMobs);
            // After a manual removal, 0.2 s spent inside does not add it back: only entering adds.
            attacker.RemoveMob(mob);
            EngineLoop.Run(0.2f);
            Assert.Empty(attacker.hoverMobs);

            mob.transform.position = new Vector3(13f, 0f, 0f);
            EngineLoop.Step();
            mob.transform.position = new Vector3(10.3f, 0f, 0f);
            EngineLoop.Step();
            // Leaving and coming back adds it once, not twice; leaving again removes it.
            Assert.Single(attacker.hoverMobs);
            mob.transform.position = new Vector3(13f, 0f, 0f);
            EngineLoop.Step();
            Assert.Empty(attacker.hoverMobs);

            var far = SpawnMob(new Vector3(-20f, 5f, 0f));
            var found = new List<Mob>();
            // From (12, 0) with radius 1.5, the mob at 13 is 1 away and found; the one at (-20, 5)
            // is not.
            Radar.GetEnemiesInRange(new Vector2(12f, 0f), 1.5f, found);
            Assert.Equal(new[] { mob }, found);
        }
    }
}
