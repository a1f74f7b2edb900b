// Stand-in for the game's own classes that the plug-in patches and reads (global namespace). Each patched
// method is NoInlining, so no Harmony patch is bypassed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    private int healthCurrent;
    private bool dead;
    private Enemy enemy;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { enemy = GetComponent<Enemy>(); healthCurrent = health; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawn() { healthCurrent = health; dead = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead) return;
        healthCurrent = Math.Max(0, healthCurrent - _damage);
        if (healthCurrent == 0) DeathImpulseRPC();
    }
    /// <summary>What a guest gets from the master when the master hurts the enemy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void HurtRPC(int _damage, Vector3 _hurtDirection, PhotonMessageInfo _info) => healthCurrent = Math.Max(0, healthCurrent - _damage);
    [MethodImpl(MethodImplOptions.NoInlining)] public void Heal(int _healAmount) => healthCurrent = Math.Min(health, healthCurrent + _healAmount);
    [MethodImpl(MethodImplOptions.NoInlining)] public void DeathImpulseRPC() => dead = true;
}

public class Enemy : MonoBehaviour { public Transform CenterTransform; public EnemyHealth Health; }
public class EnemyParent : MonoBehaviour { public string enemyName; public Enemy Enemy; }
public class EnemyDirector : MonoBehaviour { public static EnemyDirector instance; public List<EnemyParent> enemiesSpawned = new(); private void Awake() => instance = this; }
public class RunManager : MonoBehaviour { public static RunManager instance; public int levelsCompleted; private void Awake() => instance = this; }

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer.IsMasterClient;
}
