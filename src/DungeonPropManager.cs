/*
 * Scatters pooled decorative sprites over each newly created level tilemap and takes them back
 * when the game leaves play. Start builds the pool and subscribes to LevelTileCreated and
 * GameStateChanged, and OnDestroy removes both handlers. InstantiateProps looks up the current
 * room in StateManager.DungeonData. It gives every pooled renderer a random prop sprite and flip
 * through Init, then places size * 10 props at random spawn points of the tilemap. ControlProps
 * parents them back under the pool, resets their scale, hides them and raises ClearRoom.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Tilemaps;

public class DungeonPropManager : MonoBehaviour
{
    public PoolObject pool;

    private void Start()
    {
        pool.CreatePool( pool.transform, false );
        GameEvents.VisualEvents.LevelTileCreated += InstantiateProps;
        GameEvents.GameStateChanged += ControlProps;
    }

    private void OnDestroy()
    {
        GameEvents.VisualEvents.LevelTileCreated -= InstantiateProps;
        GameEvents.GameStateChanged -= ControlProps;
    }

    protected void Init( List<Sprite> sprites )
    {
        for (int i = 0; i < pool.poolCount; i++)
        {
            SpriteRenderer spriteRenderer = pool.GetObjFromPoolWithIndex<SpriteRenderer>( i );
            spriteRenderer.sprite = sprites[ Random.Range( 0, sprites.Count ) ];
            spriteRenderer.flipX = KExtensions.PercentageLuck( 50, 0 );
        }
    }

    protected void InstantiateProps( Tilemap tilemap )
    {
        // A room without prop sprites places nothing. Init would otherwise index an empty sprite
        // list.
        if (StateManager.DungeonData.Rooms.FirstOrDefault( x => x.type == StateManager.PlayerData.RoomType ).roomTileData.props.Count <= 0) return;


        Init( StateManager.DungeonData.Rooms.FirstOrDefault( x => x.type == StateManager.PlayerData.RoomType ).roomTileData.props );

        // Example: a room of size 3 places 30 props.
        int amount = StateManager.DungeonData.Rooms.FirstOrDefault( x => x.type == StateManager.PlayerData.RoomType ).size * 10;
        TileData tileData = tilemap.GetComponent<TileData>();
        Transform tilemapGrid = tilemap.transform.GetChild( 0 );
        for (int i = 0; i < amount; i++)
        {
            GameObject obj = pool.GetObjFromPool<SpriteRenderer>().gameObject;
            obj.transform.parent = tilemapGrid;
            obj.transform.localPosition = tileData.GetRandomSpawnPoint();
            // This multiplies the current scale, so a reused prop's scale compounds until
            // ControlProps resets it to one.
            obj.transform.localScale *= Random.Range( 1f, 1.25f );
            obj.SetActive( true );
        }
    }

    protected void ControlProps( GameState state )
    {
        // Props stay during Play and EndingFinale. Any other state clears them.
        if (state == GameState.Play || state == GameState.EndingFinale) return;

        for (int i = 0; i < pool.poolCount; i++)
        {
            GameObject obj = pool.GetObjFromPoolWithIndex<SpriteRenderer>( i ).gameObject;
            obj.transform.parent = pool.transform;
            obj.transform.localScale = Vector3.one;
            obj.SetActive( false );
        }

        GameEvents.ClearRoom?.Invoke();
    }
}
