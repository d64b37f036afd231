/*
 * Drives a sprite pet's animation as a state machine over PixelPetCatalog clips, turning elapsed
 * time at a fixed 0.125 s per frame into an absolute frame index. Advance runs each tick: it
 * switches among walk, idle and the bored sequence from movement and idle time, then consumes
 * elapsed time and chains one-shot clips into their successors. Play, PlayAttack and Unsummon
 * request states, and Change limits enemy-layout pets to walking, idling, attacking or finishing.
 * CurrentClip maps state and facing to a clip index.
 */
using UnityEngine;

public sealed class PixelPetAnimation
{
    public enum State { Walk, Idle, BoredEnter, BoredLoop, BoredExit, Summon, Unsummon, Finished, Attack, Attack2 }
    public const float FrameSeconds = 0.125f, BoredDelay = 12f;
    private readonly PixelPetCatalog.Pet pet;
    private readonly float boredDelay;
    private float elapsed, idleSeconds, restSeconds;
    private int direction, attackDirection, boredLoops;
    private bool nextAttack2;

    public State Current { get; private set; } = State.Summon;
    public int Frame { get; private set; }
    public bool HasRestClips => !pet.EnemyLayout;
    public bool Finished => Current == State.Finished;
    public PixelPetCatalog.Clip Range => CurrentClip();
    private bool Attacking => Current == State.Attack || Current == State.Attack2;

    public PixelPetAnimation(PixelPetCatalog.Pet data)
    {
        pet = data;
        // The randomized delay is 12 s times 0.6 to 1.4, so 7.2 to 16.8 s of stillness before
        // boredom starts.
        boredDelay = BoredDelay * Random.Range(.6f, 1.4f);
        if (pet.EnemyLayout) Current = State.Idle;
        Frame = CurrentClip().Start;
    }

    public void Unsummon() { if (Current != State.Unsummon && !Finished) Change(State.Unsummon); }
    public void Play(State state, int facingOrBoredLoops = 0)
    {
        if (state == State.Attack || state == State.Attack2)
        {
            // An attack is refused while one plays, during or after unsummoning, or when the pet
            // lacks that attack.
            if (Attacking || Current == State.Unsummon || Finished || (state == State.Attack ? !pet.HasAttack : !pet.HasAttack2)) return;
            attackDirection = Mathf.Clamp(facingOrBoredLoops, 0, 3); Change(state); return;
        }
        // For non-attack states the argument is the bored loop count used when BoredEnter ends; 0
        // picks a random 3 to 6.
        boredLoops = facingOrBoredLoops;
        Change(state);
    }
    public void PlayAttack(int facing)
    {
        if (Attacking) return;
        Play(nextAttack2 ? State.Attack2 : State.Attack, facing);
        // Attacks alternate: after Attack the next is Attack2 only if the pet has it, and after
        // Attack2 it goes back to Attack.
        if (Attacking) nextAttack2 = pet.HasAttack2 && Current == State.Attack;
    }
    public bool ReachesAttackFrame(float deltaTime, int frame, out int facing)
    {
        facing = attackDirection;
        float marker = frame * FrameSeconds;
        // This fires only on the tick whose interval crosses the frame's start; frame 2 starts at
        // 0.25 s, so elapsed 0.2 with delta 0.06 fires once.
        return Attacking && frame < CurrentClip().Count && elapsed < marker && elapsed + deltaTime >= marker;
    }

    public void Advance(float deltaTime, bool moving, int facing)
    {
        direction = Mathf.Clamp(facing, 0, 3);
        if (Finished) return;
        if (!Attacking && Current != State.Summon && Current != State.Unsummon)
        {
            idleSeconds = moving ? 0 : idleSeconds + deltaTime;
            if (moving && (Current == State.BoredEnter || Current == State.BoredLoop || Current == State.BoredExit)) Change(State.Walk);
            else if (Current == State.Walk && !moving) Change(State.Idle);
            else if (Current == State.Idle && moving) Change(State.Walk);
            else if (Current == State.Idle && idleSeconds >= boredDelay && !pet.EnemyLayout) Change(State.BoredEnter);
        }
        elapsed += deltaTime;
        // At most 32 clip transitions are processed per tick.
        for (int guard = 0; guard < 32 && !Finished; guard++)
        {
            float length = CurrentClip().Count * FrameSeconds;
            if (elapsed < length) break;
            if (Current == State.Walk || Current == State.Idle) { elapsed %= length; break; }
            // The loop clip repeats while more than one length of rest remains: 4 loops of a 0.75
            // s clip set 3 s, leaving 2.25, 1.5, then 0.75, which ends it after the fourth play.
            if (Current == State.BoredLoop && restSeconds > length) { restSeconds -= length; elapsed -= length; continue; }
            elapsed -= length;
            // Assigning Current directly, not through Change, keeps leftover elapsed time so the
            // next clip starts partway in.
            if (Attacking || Current == State.Summon || Current == State.BoredExit) { Current = moving ? State.Walk : State.Idle; idleSeconds = 0; }
            else if (Current == State.BoredEnter)
            {
                Current = State.BoredLoop;
                restSeconds = (boredLoops > 0 ? boredLoops : Random.Range(3, 7)) * pet.Clips[9].Count * FrameSeconds;
            }
            else if (Current == State.BoredLoop) Current = State.BoredExit;
            else if (Current == State.Unsummon) Current = State.Finished;
        }
        if (!Finished)
        {
            PixelPetCatalog.Clip c = CurrentClip();
            // The clamp holds the last frame when elapsed reaches the clip's end.
            Frame = c.Start + Mathf.Min(c.Count - 1, Mathf.FloorToInt(elapsed / FrameSeconds));
        }
    }

    private void Change(State state)
    {
        // Enemy-layout pets map other states to Idle, and Unsummon or Finished to Finished.
        if (pet.EnemyLayout && state != State.Walk && state != State.Idle && state != State.Attack && state != State.Attack2)
            state = state == State.Unsummon || state == State.Finished ? State.Finished : State.Idle;
        Current = state; elapsed = 0; if (!Finished) Frame = CurrentClip().Start;
    }
    private PixelPetCatalog.Clip CurrentClip()
    {
        // Each attack has four clips, one per facing, with Attack2's block right after Attack's.
        if (Attacking) return pet.Clips[pet.AttackClipStart + (Current == State.Attack2 ? 4 : 0) + attackDirection];
        // Indices 0 to 3 are walk and 4 to 7 idle by facing; any remaining state, Unsummon
        // included, uses 12.
        int index = Current == State.Walk ? direction
            : Current == State.Idle ? 4 + direction
            : Current == State.BoredEnter ? 8
            : Current == State.BoredLoop ? 9
            : Current == State.BoredExit ? 10
            : Current == State.Summon ? 11 : 12;
        return pet.Clips[index];
    }
}
