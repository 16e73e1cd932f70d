/*
 * Nested helpers for SytatoGame play skill visuals and steer quest navigation, and a
 * ScriptableObject looks up model prefabs by name. The effect classes compute a world position
 * from an entity, a stored point or a random spot around a centre, then call the Game's Burst,
 * Cloud, Flash, Shock or Strike methods with colour sets from Cols. QuestContext clears the Game's
 * movement and attack goals before setting a single gate or NPC goal. SytatoModels turns its
 * parallel name and prefab arrays into a dictionary on first lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public partial class SytatoGame : MonoBehaviour
{
    partial class SkillContext { internal void PlaySpikeBurst(){Game.Burst(Game.PosOf(Target,1.1f), Cols(0xa0ff9f,0xffffff),12,6f,.5f,1.1f,1.5f,0,6);Game.Spikes(Target.x,Target.z,1.1f, 0x70ff9f,6,1.8f,1f,0f); Game.ShockAt(Target,2.4f,0x909bff,.4f,0f,.22f);} internal void PlayEmberBurst(){Game.Burst(Game.PosOf(Target,1.1f), Cols(0xff6650,0xffb070),6,5f,.35f,1.1f,1.5f,0,6);} internal void PlayStrikeFlash(){Game.Strike(Target.transform.position, Cols(0xffe880, 0xffd880),.45f,13f,.8f); Game.Burst(Game.PosOf(Target,1.1f), Cols(0xffe090, 0xffffff),12,6f,.5f,1.1f,1.5f,.05f,6);Game.ShockAt(Target,3f, 0xffc880,.4f,.05f,.22f);} internal void PlayCloudBurst(){Game.Flash(Game.PosOf(Target,1.1f), 0xa06bff,6f,.3f); Game.Burst(Game.PosOf(Target,1.1f), Cols(0x8040ff, 0x6850ff,0x3010b0),14,6f,.5f,1.3f,1.5f); Game.Cloud(Game.PosOf(Target,.8f), Cols(0x780400, 0x5a0400),6,.9f,1.2f,2.4f,0,.8f);} internal void PlayShockBurst(){Game.Burst(Game.PosOf(Target,1.1f), Cols(0x502010, 0xff4010),12,4f,.5f,1f,1.5f,0,6);Game.ShockAt(Target,2.4f, 0x502010,.45f,0,.22f);} internal void PlayFlameShock(){Game.Burst(Game.PosOf(Target,1.1f), Cols(0xff3010, 0xff8880),12,4f,.5f,1f,1.5f,0,6);Game.ShockAt(Target,2.4f, 0xff3010,.45f,0,.22f);} internal void PlaySparkBurst(){Game.Burst(Game.PosOf(Target,1.1f), Cols(0xff4010, 0x80e040),4,2.5f,.4f,.9f,1.5f,0,6);}}
	/// <summary>
	/// Effects must be set before any Play method runs, because each one reaches Game through it;
	/// each raises its stored position before spawning the cloud.
	/// </summary>
	class PositionEffects { public Vector3 FeetPosition,MidPosition,ChestPosition;public SkillContext Effects;internal void PlayFeetCloud(){Effects.Game.Flash(FeetPosition+Vector3.up, 0xb0d0ff,9f,.4f); Effects.Game.Cloud(FeetPosition+Vector3.up*.4f,Cols(0xc8dcff,0x9070b0),10,1.1f,3.5f,3);} internal void PlayMidCloud(){Effects.Game.Cloud(MidPosition+Vector3.up*.5f,Cols(0x406030,0x607830,0x305828),10,1.2f,3.5f,3.4f);} internal void PlayChestCloud(){Effects.Game.Cloud(ChestPosition+Vector3.up*.5f,Cols(0x780400,0x5a0400,0x600200),10,1.3f,3.6f,3.2f);}}
	/// <summary>
	/// The angle is drawn from [0, 6.28) radians and the radius from [0, 4), so each call bursts
	/// once at a random point within 4 units of Center, lifted 0.3 above the ToWorld height.
	/// </summary>
	class RainContext { public Vector2 Center;public PositionEffects Owner;public Action Callback;internal void EmitSparks(){float a=UnityEngine.Random.value*6.28f,r=UnityEngine.Random.value*4f; Owner.Effects.Game.Burst(Owner.Effects.Game.ToWorld(Center.x+Mathf.Cos(a)*r,Center.y+Mathf.Sin(a)*r)+Vector3.up*.3f, 0xd8e8ff,4,3f,.3f,.8f,1.5f);}}
	class MultiShotContext { public Entity Target;public PositionEffects Owner;internal void EmitBurst(){Owner.Effects.Game.Burst(Owner.Effects.Game.PosOf(Target,1.1f), Cols(0xff9060, 0xffffff),6,6f,.3f,.9f,1.5f,0,6);}}
	/// <summary>
	/// Unlike the rain sparks, the ToWorld height is replaced by Owner.MidPosition.y plus 0.5, so
	/// every flash, burst and shock sits at one height within 3.6 units of Center.
	/// </summary>
	class MeteorContext { public Vector2 Center;public PositionEffects Owner;public Action Callback; internal void EmitShockSparks(){float a=UnityEngine.Random.value*6.28f,r=UnityEngine.Random.value*3.6f; Vector3 po=Owner.Effects.Game.ToWorld(Center.x+Mathf.Cos(a)*r,Center.y+Mathf.Sin(a)*r);po.y=Owner.MidPosition.y + .5f;Owner.Effects.Game.Flash(po,0xff8040,6,.3f, 0); Owner.Effects.Game.Burst(po, Cols(0xff4010, 0xff7030,0xffb060),9,7f,.5f,1.4f,1.5f,0,6); Owner.Effects.Game.Shock(po,2.6f, 0xff5020,.35f,0,.22f,.25f);}}
	/// <summary>
	/// The strike lands at a random point within 3.8 units of Center, at the height ToWorld gives.
	/// </summary>
	class CurseContext { public Vector2 Center;public PositionEffects Owner;public Action Callback; internal void EmitStrike(){float a=UnityEngine.Random.value*6.28f,r=UnityEngine.Random.value*3.8f; Owner.Effects.Game.Strike(Owner.Effects.Game.ToWorld(Center.x+Mathf.Cos(a)*r,Center.y+Mathf.Sin(a)*r), Cols(0xa06bff, 0x702808),.35f,11f,.55f);}}
	class QuestContext
	{
		public SytatoGame Game;public GameHud Hud;public string id;public JObject act;
		/// <summary>
		/// Drops the target, stops attacking and nulls the move, NPC, gate, door, pick, node and
		/// hunt goals; the navigation methods call this just before setting their one new goal.
		/// </summary>
		internal void ClearGoals() { Game.target=null; Game.attacking=false; Game.moveGoal=null; Game.npcGoal=null; Game.gateGoal=null; Game.doorGoal=null; Game.pickGoal=null; Game.huntKind=null; Game.nodeGoal=null; }
		/// <summary>
		/// Takes the first gate in dictionary order; if no gate exists, nothing is cleared and the
		/// current goals stay.
		/// </summary>
		internal void GoToGateway(){foreach(Entity k in Game.ents.Values){ if(k!=null && k.type=="gate"){ClearGoals();Game.gateGoal=k;return;}}}
		internal void GoToNpcOfType(string type)
		{
			string pre = Game.race==1?"n_e_":"n_w_"; Entity nc=null;float bd=float.MaxValue;
			// An NPC of the right type whose id has the race prefix wins at once; otherwise the
			// nearest one to self is kept. For example, matching NPCs at distances 5 and 3 with no
			// prefix match select the one at 3.
			foreach(Entity k in Game.ents.Values){ if(k==null||k.type!="npc"||k.npcType!=type)continue; if(k.id.StartsWith(pre)){nc=k;break;} float d=k.Dist(Game.self);if(d<bd){bd=d;nc=k;}}
			// The lowercasing uses Turkish culture rules so dotted and dotless i fold correctly;
			// "elder" gets a fixed phrase and other types use their NPC_TYPES title or a fallback.
			if(nc==null){ Hud.Sys("Bu bölgede "+(type=="elder"?"görev veren":Str(KData.Shared["NPC_TYPES"]?[type]?["title"],"bu NPC").ToLower(new System.Globalization.CultureInfo("tr-TR")))+" yok; köyüne dön.");return;}
			ClearGoals();Game.npcGoal=nc;
		}
		internal void TravelToElder ()
		{
			// c is -1 when QUESTS is missing or has no entry with this id.
			JArray quests= KData.Shared["QUESTS"] as JArray;int c=quests?.IndexOf(quests.FirstOrDefault(x=>Str(x["id"],"")==id))??-1;
			// A missing q8 becomes int.MaxValue, so the c >= n8 test below can never pass.
			int n8=quests?.IndexOf(quests.FirstOrDefault(x=>Str(x["id"],"")=="q8"))??int.MaxValue;if(n8<0)n8=int.MaxValue;
			// With QUESTS ordered q1..q10, id q9 gives c 8 and n8 7; outside the home zone the
			// player is sent to the gateway. q8 itself takes this route only when act is q8.
			if(c>=n8 && (id!="q8"||(act!=null&&Str(act["id"],"")=="q8")) && Game.zone!=KData.HomeZone(Game.race))
			{Hud.Sys(Str(KData.Shared["CASTLE_ELDER"]?[Game.race],"")+ " kalede bekliyor; ışınlanma kapısına gidiliyor.");GoToGateway();return;}
			GoToNpcOfType("elder");
		}
		internal float DistanceToSelf(Vector2 v){return Vector2.Distance(v,Game.self.Position);}
	}
}

[CreateAssetMenu(menuName = "Sytato/Modeller")]
public class SytatoModels:ScriptableObject
{
	/// <summary>
	/// names[i] pairs with prefabs[i]; map starts null and is filled on first Get.
	/// </summary>
	public string[] names;public GameObject[] prefabs;public AnimationClip[] clips;Dictionary<string,GameObject> map;
	public GameObject Get(string name)
	{
		// Built only once, so later array edits are not seen; with duplicate names the last one
		// wins.
		if(map==null){map=new Dictionary<string,GameObject>();for(int i=0;i<names.Length;i++)map[names[i]]=prefabs[i];}
		return name!=null && map.TryGetValue(name,out var g)?g:null;
	}
}
