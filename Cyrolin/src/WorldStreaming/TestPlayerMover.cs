/*
 * Gives a scene object keyboard movement for walking a streamed world. Awake builds a physics
 * body, a collider and a generated sprite. Update turns keys into a velocity and FixedUpdate
 * applies it. LateUpdate then sorts the sprite through the chunk streamer and moves the camera
 * onto it.
 */
using UnityEngine;

namespace WorldStreaming
{
	/// <summary>
	/// Temporary WASD/arrow mover for checking streaming and zones by walking.
	/// Builds a red placeholder character, moves it with a Rigidbody2D and keeps the camera on it.
	/// </summary>
	public sealed class TestPlayerMover : MonoBehaviour
	{
		private const float WalkSpeed = 1.8f;
		private const float SprintSpeed = 3.6f;

		public enum CameraSizeOption { Size2_4, Size2_8, Size3_2 }

		[SerializeField] private Camera _camera;
		[SerializeField] private CameraSizeOption _cameraSize = CameraSizeOption.Size3_2;

		private Rigidbody2D _body;
		private Vector2 _move;
		private Texture2D _texture;
		private Sprite _sprite;
		private SpriteRenderer _renderer;
		private ChunkStreamerBehaviour _streamer;

		private void Awake()
		{
			// Falls back to the main camera.
			if (_camera == null) { _camera = Camera.main; }
			_streamer = FindFirstObjectByType<ChunkStreamerBehaviour>();
			gameObject.layer = LayerMask.NameToLayer("Player");
			_body = gameObject.AddComponent<Rigidbody2D>();
			_body.bodyType = RigidbodyType2D.Dynamic;
			// Zero gravity and frozen rotation make a top-down body that only moves where
			// MovePosition puts it.
			_body.gravityScale = 0f;
			_body.freezeRotation = true;
			_body.interpolation = RigidbodyInterpolation2D.Interpolate;
			CircleCollider2D circle = gameObject.AddComponent<CircleCollider2D>();
			circle.radius = 0.1f;

			// Red shirt with a skin-coloured head.
			Color skin = new Color(1f, 0.85f, 0.7f);
			Color shirt = new Color(0.85f, 0.15f, 0.2f);
			const int width = 20;
			const int height = 28;
			_texture = new Texture2D(width, height);
			_texture.filterMode = FilterMode.Point;
			Color[] pixels = new Color[width * height];
			for (int i = 0; i < pixels.Length; i++)
			{
				// Rows above 20, the top 7 of 28 since row 0 is the bottom of the texture, are
				// skin; the rest is shirt.
				pixels[i] = i / width > 20 ? skin : shirt;
			}
			_texture.SetPixels(pixels);
			_texture.Apply();

			_renderer = gameObject.AddComponent<SpriteRenderer>();
			// At 100 pixels per unit the sprite is 0.2 by 0.28 units, with its pivot a fifth of
			// the way up from the bottom edge.
			_sprite = Sprite.Create(_texture, new Rect(0f, 0f, 20f, 28f), new Vector2(0.5f, 0.2f), 100f);
			_renderer.sprite = _sprite;
			_renderer.sortingOrder = 10;
		}

		private void Update()
		{
			Vector2 raw = new Vector2(Axis(KeyCode.D, KeyCode.RightArrow) - Axis(KeyCode.A, KeyCode.LeftArrow),
				Axis(KeyCode.W, KeyCode.UpArrow) - Axis(KeyCode.S, KeyCode.DownArrow));
			bool sprint = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			// Clamping stops diagonals from being faster: (1,1) has length 1.414 and is cut to 1,
			// so diagonal walking is 1.8 units per second, not 2.55.
			_move = Vector2.ClampMagnitude(raw, 1f) * (sprint ? SprintSpeed : WalkSpeed);
		}

		private void FixedUpdate()
		{
			// Velocity left over from collisions is cleared each step, so only the keyed movement
			// moves the body.
			_body.linearVelocity = Vector2.zero;
			_body.MovePosition(_body.position + _move * Time.fixedDeltaTime);
		}

		private void LateUpdate()
		{
			// Runs after movement, so the sort uses this frame's foot position at the bottom of
			// the sprite bounds.
			if (_streamer != null) { _streamer.SortAtFoot(_renderer, _renderer.bounds.min.y); }
			if (_camera == null) { return; }
			Vector3 p = transform.position;
			_camera.transform.position = new Vector3(p.x, p.y, _camera.transform.position.z);
			_camera.orthographicSize = _cameraSize == CameraSizeOption.Size2_4 ? 2.4f : _cameraSize == CameraSizeOption.Size2_8 ? 2.8f : 3.2f;
		}

		private void OnDestroy()
		{
			DestroyGenerated(_sprite);
			DestroyGenerated(_texture);
			_sprite = null;
			_texture = null;
		}

		/// <summary>Generated sprite and pixels; destroyed in both play and edit mode.</summary>
		private static void DestroyGenerated(Object asset)
		{
			if (asset == null) { return; }
			if (Application.isPlaying) { Destroy(asset); }
			else { DestroyImmediate(asset); }
		}

		private static float Axis(KeyCode key, KeyCode alternative)
		{
			return Input.GetKey(key) || Input.GetKey(alternative) ? 1f : 0f;
		}
	}
}
