/*
 * Describes records filled by the XNA content pipeline: entities with their behaviours, gun ports,
 * towers and waves; weapons; sounds; and localized texts, plus stores that look items up by name.
 * Entity, Weapon and Sound are plain bags of fields, each with a copy constructor that copies only
 * some fields. EntityStore and WeaponStore wrap dictionaries behind string indexers. Texts keeps
 * one static TextStore that Load fills and T reads, so Load must run before any call to T.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
  [Serializable]
  public class Entity
  {
    /// <summary>
    /// Flags enum, so values can be combined with bitwise OR, and None (0) means no bits are set.
    /// </summary>
    [Flags]
    public enum AITypes
    { None = 0, ForceBehaviour = 1, Tentacle = 2 };

    [Serializable]
    public struct Behaviour
    {
      public Move[] Moves;
      public float MaxSpeed;
      public float Probability;
      public int HealthMin;
      public int HealthMax;
      public float MinDuration;
      public int Next;
      public Tower[] Towers;
      public GunPort[] GunPorts;
      public Unity[] Unities;
      public string EngineSound;
      
      [Serializable]
      public struct Move
      {
        public string SpriteName;
        public float AccSpriteLimits;
      }
    }

    [Serializable()]
    public struct GunPort
    {
      public enum Modes { One, All }
      public Vector3 Position;
      public float Rotation;
      public float ShootingCone;
      public int Weapons;
      public int BonusWeapons;
      public int StartWeapons;
      public int Tower;
    }

    [Serializable()]
    public struct Tower
    {
      public string SpriteName;
      public Vector3 Position;
      public float Rotation;
      public float RotationCone;
    }

    [Serializable()]
    public struct Unity
    {
      public Vector3 EmitPosition;
      public float EmitInterval;
      public string[] EntityNames;
      public Vector3[] EndPositions;
    }

    [Serializable]
    public struct Wave
    {
      public string SpriteName;
      public Vector3 Offset;
      public float Scale;
    }

    [ContentSerializer]
    public string Name;
    [ContentSerializer]
    public int Health;
    [ContentSerializer]
    public int Score;
    [ContentSerializer]
    public int Money;
    [ContentSerializer]
    public int CollisionDamage;
    [ContentSerializer]
    public float Mass;
    [ContentSerializer]
    public Behaviour[] Behaviours;
    [ContentSerializer]
    public Wave[] Waves;
    [ContentSerializer]
    public Wave[] MoveWaves;
    [ContentSerializer]
    public string[] Deaths;
    [ContentSerializer]
    public string[] DeathSounds;
    [ContentSerializer]
    public Sprite.Effects DeathEffect;
    [ContentSerializer]
    public string[] Weapons;
    [ContentSerializer]
    public int[] NumMunition;
    [ContentSerializer]
    public string[] DeathBonuses;
    [ContentSerializer]
    public string[] DeathEntities;
    [ContentSerializer]
    public int ExplosionEnergy;
    [ContentSerializer]
    public float ExplosionRange;
    [ContentSerializer]
    public AITypes AIType;
    [ContentSerializer]
    public float Altitude;
    [ContentSerializer]
    public string BackEnemyAlertSoundName;
    [ContentSerializer]
    public int Team;

    public Entity() { }
    
    /// <summary>
    /// Copies ten fields: Name, Health, Score, Money, Behaviours, Waves, MoveWaves, Deaths, Weapons
    /// and NumMunition. Every other field keeps its default value, such as 0, null or AITypes.None.
    /// The array fields are assigned by reference, so the copy and the source share the same
    /// arrays, and a change to an element shows through both.
    /// </summary>
    public Entity(Entity sourceShip)
      : this()
    {
      Name = sourceShip.Name;
      Health = sourceShip.Health;
      Score = sourceShip.Score;
      Money = sourceShip.Money;
      Behaviours = sourceShip.Behaviours;
      Waves = sourceShip.Waves;
      MoveWaves = sourceShip.MoveWaves;
      Deaths = sourceShip.Deaths;
      Weapons = sourceShip.Weapons;
      NumMunition = sourceShip.NumMunition;
    }
  }

  [Serializable]
  public class EntityStore
  {
    [ContentSerializer]
    public Dictionary<string, Entity> Entities;

    public Entity this[string shipName]
    {
      get
      {
        // Any exception from the lookup is replaced with a plain Exception whose message names the
        // key, and the original exception is not kept. A missing key and a null key both end up
        // with this same message, for example "Unknown entity Scout !".
        try
        {
          return Entities[shipName];
        }
        catch (Exception) { throw new Exception("Unknown entity " + shipName + " !"); }
      }
    }
  }

  [Serializable]
  public class Sound
  {
    [ContentSerializer]
    public string Name;
    [ContentSerializer]
    public string[] Paths;
    [ContentSerializer]
    public Vector2 Volume;
    [ContentSerializer]
    public Vector2 Pitch;

    public Sound() { }

    /// <summary>
    /// Copies only Name and Paths, so Volume and Pitch stay at their Vector2 defaults of zero.
    /// Paths is shared by reference with the source.
    /// </summary>
    public Sound(Sound sourceSound)
      : this()
    {
      Name = sourceSound.Name;
      Paths = sourceSound.Paths;
    }
  }

  [Serializable]
  public class SoundStore
  {
    [ContentSerializer]
    public List<Sound> Sounds;
    [ContentSerializer]
    public List<Sound> Musics;
  }

  [Serializable]
  public class Weapon
  {
    public enum AimModes
    { GunPort, Entity }

    [ContentSerializer]
    public string Name;
    [ContentSerializer]
    public int ShotEnergy;
    [ContentSerializer]
    public Vector2 Speed;
    [ContentSerializer]
    public float ChargeTime;
    [ContentSerializer]
    public Vector2 MaxDistance;
    [ContentSerializer]
    public int Score;
    [ContentSerializer]
    public int Money;
    [ContentSerializer]
    public float ExplosionRange;
    [ContentSerializer]
    public float Ballistics;
    [ContentSerializer]
    public float SelfGuided;
    [ContentSerializer]
    public float Penetration;
    [ContentSerializer]
    public Vector3 SpeedTrim;
    [ContentSerializer]
    public string[] Discharges;
    [ContentSerializer]
    public string[] DischargeSounds;
    [ContentSerializer]
    public string[] Shots;
    [ContentSerializer]
    public string[] Hits;
    [ContentSerializer]
    public string[] HitSounds;
    [ContentSerializer]
    public string[] NoHits;
    [ContentSerializer]
    public string[] NoHitSounds;
    [ContentSerializer]
    public string UIIcon;
    [ContentSerializer]
    public string AimCursor;
    [ContentSerializer]
    public byte Trigger;
    [ContentSerializer]
    public AimModes AimMode;

    public Weapon() { }
    
    /// <summary>
    /// Copies the name, energy, speed, charge time and the effect, sound, icon and cursor names.
    /// MaxDistance, Score, Money, ExplosionRange, Ballistics, SelfGuided, Penetration, SpeedTrim,
    /// Trigger and AimMode keep their defaults. The string arrays are shared with the source.
    /// </summary>
    public Weapon(Weapon sourceWeapon)
      : this()
    {
      Name = sourceWeapon.Name;
      ShotEnergy = sourceWeapon.ShotEnergy;
      Speed = sourceWeapon.Speed;
      ChargeTime = sourceWeapon.ChargeTime;
      Discharges = sourceWeapon.Discharges;
      DischargeSounds = sourceWeapon.DischargeSounds;
      Shots = sourceWeapon.Shots;
      Hits = sourceWeapon.Hits;
      HitSounds = sourceWeapon.HitSounds;
      NoHits = sourceWeapon.NoHits;
      NoHitSounds = sourceWeapon.NoHitSounds;
      UIIcon = sourceWeapon.UIIcon;
      AimCursor = sourceWeapon.AimCursor;
    }
  }

  [Serializable]
  public class WeaponStore
  {
    [ContentSerializer]
    public Dictionary<string, Weapon> Weapons;

    public Weapon this[string weaponName]
    {
      get
      {
        // Unlike the EntityStore indexer, this one does not wrap errors, so a missing name throws
        // the dictionary's own KeyNotFoundException.
        return Weapons[weaponName];
      }
    }
  }

  [Serializable]
  public class TextStore
  {
    public Dictionary<string, string> Texts;
  }

  public class Texts
  {
    /// <summary>
    /// Shared by every caller. It stays null until Load succeeds, and each later call to Load
    /// replaces it.
    /// </summary>
    public static TextStore Text
    {
      get;
      set;
    }

    public static void Load(ContentManager content, string fileName)
    {
      // First tries an asset name with the UI language appended. For example, fileName "Texts"
      // under a French UI culture loads "Texts.fr".
      try {
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        Text = content.Load<TextStore>(fileName + "." + culture.TwoLetterISOLanguageName);
      }
      catch (Exception)
      {
        // Any failure of the localized load, not only a missing asset, falls back to the base
        // asset name. If this load also fails, its exception propagates to the caller.
        Text = content.Load<TextStore>(fileName);
      }
    }

    public static string T(string textName)
    {
      // Throws NullReferenceException if Load has not yet set Text, and KeyNotFoundException if
      // the key is absent.
      return Text.Texts[textName];
    }
  }
}
