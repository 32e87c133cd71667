/*
 * Runs a 12×12 snake game on a computer screen. The seated player simulates the game locally in
 * localscreenB. It compares that buffer with the previous frame in localscreenA and sends only the
 * changed cells to the server, which writes them into the synced screen list. Other viewers draw
 * from that list. ScreenDisabled builds the pixel grid and borders on its first call, and
 * ScreenEnabled then switches them on. So ScreenDisabled must run first, or ScreenEnabled indexes
 * empty lists.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class ComputerScreenSnake : ComputerScreenBehavior {
	public GameObject pxPrefab;
	public RectTransform pxRoot;
	/// <summary>
	/// Colour codes stored in the screen buffers. Any other value, including the 0 used for missing
	/// synced cells, is drawn black.
	/// </summary>
	readonly byte COLOR_BLACK = 1;
	readonly byte COLOR_BLUE = 2;
	readonly byte COLOR_WHITE = 3;
	readonly byte COLOR_RED = 4;
	readonly int SIZE = 12;
	readonly SyncList<byte> screen = new();
	List<byte> localscreenA = new();
	List<byte> localscreenB = new();
	List<RawImage> pxs = new();
	List<Vector2Int> snake = new();
	Vector2Int applePos;
	Vector2Int nextDir;
	public readonly SyncVar<int> deathScore = new SyncVar<int>();
	int lastRenderedDeathScore = -1;
	int sitterDeathScore;
	float lastTick;
	public RawImage scoreBg1;
	public RawImage scoreBg2;
	public TMP_Text scoreText;
	RawImage borderL;
	RawImage borderU;
	RawImage borderR;
	RawImage borderD;

	/// <summary>
	/// Connection id of the sitter when the screen was enabled. If someone else sits down, the
	/// controller exits the screen.
	/// </summary>
	int player;

	public override void ScreenEnabled() {
		snake.Clear();
		snake.Add(new Vector2Int(SIZE / 2, SIZE / 2));
		applePos = new Vector2Int(Random.Range(0, SIZE), Random.Range(0, SIZE));
		lastTick = Time.time;
		nextDir = Vector2Int.right;

		for (int i = 0; i < SIZE * SIZE; i++) pxs[i].enabled = true;

		borderL.enabled = borderU.enabled = borderD.enabled = borderR.enabled = true;
		scoreBg1.enabled = scoreBg2.enabled = scoreText.enabled = false;

		if (IsController) player = cptr.seat.sitterConnId.Value;
	}

	(RawImage, RectTransform) MakePx() {
		GameObject px = Instantiate(pxPrefab);
		RawImage img = px.GetComponent<RawImage>();
		pxs.Add(img);
		RectTransform rt = (RectTransform)px.transform;
		rt.SetParent(pxRoot);
		rt.localPosition = rt.localPosition.WithZ(0);
		rt.localScale = Vector3.one;
		img.enabled = false;
		return (img, rt);
	}
	public override void ScreenDisabled() {
		if (pxs.Count == 0) {
			float sx = ((RectTransform)cptr.canvas.transform).sizeDelta.x;
			float sy = ((RectTransform)cptr.canvas.transform).sizeDelta.y;
			float border = 5;
			// Cells are square and sized to the canvas height minus a border. A 130-unit-high
			// canvas gives (130 - 10) / 12 = 10 per cell, and offsetX centres the grid
			// horizontally.
			float cellSize = (sy - (border * 2)) / SIZE;
			float offsetX = (sx - (SIZE * cellSize)) * 0.5f;
			for (int x = 0; x < SIZE; x++) for (int y = 0; y < SIZE; y++) {
					var cell = MakePx().Item2;
					// x sets the row (Top) and y the column (Left), so creation index x*12 + y
					// matches I(v) = row*12 + column. The 2-unit inset and 4-unit shrink leave
					// gaps between cells.
					cell.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, offsetX + (y * cellSize) + 2, cellSize - 4);
					cell.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, border + (x * cellSize) + 2, cellSize - 4);
				}
			//sx pillars
			RectTransform t;
			(borderL, t) = MakePx();
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, offsetX - 2, 2);
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, border - 2, sy - (border * 2) + 4);
			(borderR, t) = MakePx();
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, sx - offsetX, 2);
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, border - 2, sy - (border * 2) + 4);
			//Sy pillars
			(borderU, t) = MakePx();
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, offsetX, sx - 2 * offsetX);
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, border - 2, 2);
			(borderD, t) = MakePx();
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, offsetX, sx - 2 * offsetX);
			t.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, sy - border, 2);
		}

		while (localscreenA.Count < SIZE * SIZE) localscreenA.Add(COLOR_BLACK);
		while (localscreenB.Count < SIZE * SIZE) localscreenB.Add(COLOR_BLACK);
		for (int i = 0; i < SIZE * SIZE; i++) localscreenA[i] = localscreenB[i] = COLOR_BLACK;

		// Only the controller writes synced state. Resetting it here clears any previous player's
		// board and score.
		if (NetworkObject != null && IsController) {
			while (screen.Count < SIZE * SIZE) screen.Add(COLOR_BLACK);
			for (int i = 0; i < SIZE * SIZE; i++) screen[i] = COLOR_BLACK;
			deathScore.Value = 0;
		}

		sitterDeathScore = 0;

		for (int i = 0; i < (SIZE * SIZE) && i < pxs.Count; i++) pxs[i].enabled = false;

		borderL.enabled = borderU.enabled = borderD.enabled = borderR.enabled = false;
		scoreBg1.enabled = scoreBg2.enabled = scoreText.enabled = false;
	}
	/// <summary>
	/// Row-major index where v.y is the row counted from the top.
	/// </summary>
	int I(Vector2Int v) => (v.y * SIZE) + v.x;
	public override int RenderAndGoTo(Vector2Int movement) {
		if (IsController && cptr.seat.sitterConnId.Value != player) return -1;

		int score = cptr.IsSitter ? sitterDeathScore : deathScore.Value;
		// The tick shortens as the snake grows and reaches 0.05 s at 36 segments. One segment
		// gives 0.05 + 0.25 × (1 - 1/36) ≈ 0.29 s.
		float tick = 0.05f + (0.25f * (1f - Mathf.Clamp01(snake.Count / (SIZE * SIZE * 0.25f))));

		// A positive score means the game has ended and only the score is shown. The sitter can
		// leave with a horizontal press once four ticks have passed since the last move.
		if (score > 0) {
			scoreBg1.enabled = scoreBg2.enabled = scoreText.enabled = true;
			if (lastRenderedDeathScore != score) {
				lastRenderedDeathScore = score;
				scoreText.text = $"Score: {score}";
			}
			if (cptr.IsSitter && movement.x != 0 && Time.time - lastTick > tick * 4) return -1;
			return id;
		} else {
			cptr.hideControlsThisFrame = true;
		}

		if (cptr.IsSitter) {
			for (int i = 0; i < SIZE * SIZE; i++) localscreenB[i] = COLOR_BLACK;

			if (movement.magnitude > 0) {
				// Screen y grows downward, so input y is negated. Once the snake is longer than
				// two, a turn that points straight back into the neck segment is ignored.
				if (snake.Count <= 2 || snake[^2] != snake[^1] + new Vector2Int(movement.x, -movement.y)) nextDir = movement;
			}
			if (Time.time - lastTick > tick) {
				lastTick = Time.time;
				bool death = false;
				// Filling all but one cell also ends the game.
				if (snake.Count >= (SIZE * SIZE) - 1) death = true;
				Vector2Int newHead = snake[^1] + new Vector2Int(nextDir.x, -nextDir.y);
				// Entering the cell the tail occupies is allowed, because the tail is removed
				// later in this tick unless an apple is eaten.
				if (snake.Contains(newHead) && snake[0] != newHead) death = true;
				else snake.Add(newHead);
				// An off-grid head is still added to the snake, which is why drawing filters
				// out-of-range segments.
				if (newHead.x < 0 || newHead.y < 0 || newHead.x >= SIZE || newHead.y >= SIZE) death = true;
				if (death) {
					sitterDeathScore = snake.Count - 1;
					SetDeathScore(sitterDeathScore);
				} else {
					bool gotApple = applePos == newHead;
					while (snake.Contains(applePos)) applePos = new Vector2Int(Random.Range(0, SIZE), Random.Range(0, SIZE));
					// Dropping the tail keeps the length constant, so eating an apple grows the
					// snake by one.
					if (!gotApple && snake.Count > 0) snake.RemoveAt(0);
				}
			}

			localscreenB[I(applePos)] = COLOR_RED;
			foreach (var v in snake) if (v.x >= 0 && v.y >= 0 && v.x < SIZE && v.y < SIZE) localscreenB[I(v)] = COLOR_WHITE;
		}

		// Non-sitters draw the synced list. The sitter draws its local buffer and sends a cell
		// only when it differs from the last frame.
		for (int i = 0; i < SIZE * SIZE; i++) {
			byte b = i >= screen.Count ? (byte)0 : screen[i];
			if (cptr.IsSitter) {
				b = localscreenB[i];
				if (b != localscreenA[i]) SetPixel(i, b);
				localscreenA[i] = localscreenB[i];
			}

			if (b == COLOR_BLACK) pxs[i].color = Color.black;
			else if (b == COLOR_BLUE) pxs[i].color = Color.blue;
			else if (b == COLOR_WHITE) pxs[i].color = Color.white;
			else if (b == COLOR_RED) pxs[i].color = Color.red;
			else pxs[i].color = Color.black;

			// All cells are drawn at 30% opacity.
			pxs[i].color = pxs[i].color.WithA(0.3f);
		}

		return id;
	}

	[ServerRpc(RequireOwnership = false)]
	void SetDeathScore(int s) => deathScore.Value = s;

	[ServerRpc(RequireOwnership = false)]
	void SetPixel(int i, byte v) {
		// Rejects out-of-range indices and pads the list so the write always lands.
		if (i < 0 || i >= (SIZE * SIZE)) return;
		while (screen.Count <= i) screen.Add(COLOR_BLACK);
		screen[i] = v;
	}
}
