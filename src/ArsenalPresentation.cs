/*
 * Draws an equipped rifle or rocket launcher over a character as a world-space UI mesh while its
 * arsenal is active, and hides the character's normal gun. Ensure builds one overlay per
 * controller and records it in a static map. Restore re-enables the hidden parts and destroys the
 * overlay. Each LateUpdate hides the gun again and marks the mesh dirty, so OnPopulateMesh
 * rebuilds the geometry from Pose, which also gives the firing muzzle. StaticMaterial sorts
 * colliders for these raycasts and splits a ray into stretches that lie inside one collider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PeltaRio;

[DefaultExecutionOrder(31500)]
public sealed class ArsenalPresentation : MaskableGraphic
{
	private UltimateController owner;
	/// <summary>
	/// Holds each renderer's enabled state from the first time it is hidden, so repeated HidePistol
	/// calls never overwrite an original true with false.
	/// </summary>
	private readonly Dictionary<Renderer, bool> hidden = new();
	private readonly Dictionary<Graphic, bool> hiddenUI = new();
	private readonly ArtMesh mesh = new(), model = new();
	/// <summary>
	/// An entry can point at a view that has already destroyed itself in LateUpdate; Ensure and
	/// Restore both allow for this.
	/// </summary>
	private static readonly Dictionary<UltimateController, ArsenalPresentation> views = new();
	internal struct WeaponPose { internal Vector2 Grip, Aim, Up, Muzzle; internal float Scale; }
	internal static WeaponPose Pose(UltimateController c)
	{
		Vector2 aim = c.Arsenal.Aim.sqrMagnitude>.01f ? c.Arsenal.Aim.normalized : Vector2.right;
		// Flipping up when aiming left keeps it on the upper side: aim (-1,0) gives (0,-1),
		// flipped to (0,1).
		Vector2 up=new(-aim.y,aim.x); up *= aim.x<0?-1:1;
		// Scale x of 1 gives .72; anything below .6 is clamped to .6, giving .432.
		float s=Mathf.Max(.6f,c.Data.transform.localScale.x)*.72f;
		Vector2 grip=c.Data.hand!=null?c.Data.hand.position:c.Data.transform.position;
		return new(){Grip=grip,Aim=aim,Up=up,Scale=s,
			Muzzle=grip+aim*(c.Arsenal.Rocket?1.17f:1.51f)*s+up*.15f*s};
	}
	/// <summary>
	/// Pulls the muzzle back to .015 before the nearest solid hit between hand and muzzle, so a
	/// shot never starts inside a wall.
	/// </summary>
	internal static Vector2 SafeMuzzle(UltimateController c, Vector2 muzzle)
	{
		Vector2 grip=c.Data.hand.position, d=muzzle-grip;
		foreach(RaycastHit2D h in Physics2D.RaycastAll(grip,d,d.magnitude).OrderBy(x=>x.distance))
			if(StaticMaterial.Solid(h.collider))return h.point-d.normalized*.015f;
		return muzzle;
	}
	internal static void Ensure(UltimateController c)
	{
		// A destroyed view fails the null check and is replaced.
		if(views.TryGetValue(c,out var v) && v!=null) return;
		GameObject root=new("Ultimate equipped weapon",typeof(RectTransform),typeof(Canvas));
		root.GetComponent<RectTransform>().sizeDelta=new(250,200);
		Canvas canvas=root.GetComponent<Canvas>(); canvas.renderMode=RenderMode.WorldSpace; canvas.sortingOrder=35;
		SpriteRenderer body=c.Data.GetComponentInChildren<SpriteRenderer>();
		// Ties sorting to the body sprite so the weapon draws 35 orders above the character.
		if(body!=null){canvas.sortingLayerID=body.sortingLayerID;canvas.sortingOrder=body.sortingOrder+35;}
		GameObject go=new("M4 / launcher overlay",typeof(RectTransform),typeof(ArsenalPresentation));
		go.transform.SetParent(root.transform,false);
		UltimateArtTemplate.Stretch(go.transform as RectTransform);
		v=go.GetComponent<ArsenalPresentation>(); v.owner=c; views[c]=v; v.HidePistol();
	}
	private void HidePistol()
	{
		Gun gun=owner.Data.weaponHandler.gun;
		foreach(Renderer r in gun.GetComponentsInChildren<Renderer>(true))
			if(r.GetComponentInParent<ProjectileHit>()==null){if(!hidden.ContainsKey(r))hidden[r]=r.enabled;r.enabled=false;}
		foreach(Graphic g in gun.GetComponentsInChildren<Graphic>(true))
			if(g.GetComponentInParent<ProjectileHit>()==null){if(!hiddenUI.ContainsKey(g))hiddenUI[g]=g.enabled;g.enabled=false;}
	}
	internal static void Restore(UltimateController c)
	{
		if(!views.TryGetValue(c,out var v))return;
		if(v!=null){
			foreach(var kv in v.hidden)if(kv.Key!=null)kv.Key.enabled=kv.Value;
			foreach(var kv in v.hiddenUI)if(kv.Key!=null)kv.Key.enabled=kv.Value;
			UnityEngine.Object.Destroy(v.transform.parent.gameObject);
		}
		views.Remove(c);
	}
	internal static void Flash(UltimateController c,bool rocket,int seed)
	{
		// Flash sets both recoil and muzzle-fan strength; only rifle shots play sound here.
		c.Arsenal.Flash=rocket?.1f:.07f;
		if(!rocket)ArsenalAudio.Shot(c.Data.hand.position,seed);
	}
	protected override void Awake(){base.Awake();raycastTarget=false;}
	private void LateUpdate()
	{
		if(owner==null || !owner.Arsenal.Active){Destroy(transform.parent.gameObject);return;}
		HidePistol();
		// Vertices are built in world coordinates, so the canvas root stays at the origin.
		transform.parent.position=Vector3.zero;
		SetVerticesDirty();
	}
	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear(); mesh.Clear();
		if(owner==null || !owner.Arsenal.Active)return;
		WeaponPose p=Pose(owner);
		if(owner.Arsenal.Rocket)
		{
			// Sight line of up to 160 units, cut at the first solid collider that is neither the
			// owner nor a projectile.
			Vector2 end=p.Muzzle+p.Aim*160;
			foreach(RaycastHit2D h in Physics2D.RaycastAll(p.Muzzle,p.Aim,160).OrderBy(x=>x.distance))
			{
				Collider2D c=h.collider;
				if(c==null||c.isTrigger||WorldFreeze.Character(c)==owner.Data||c.GetComponentInParent<ProjectileHit>()!=null)continue;
				end=h.point;break;
			}
			mesh.Line(p.Muzzle.x,p.Muzzle.y,end.x,end.y,.035f,UltimatePainter.Red.Alpha(.22f));
			mesh.Line(p.Muzzle.x,p.Muzzle.y,end.x,end.y,.01f,UltimatePainter.Red.Alpha(.85f));
			mesh.Disc(end.x,end.y,.05f,.05f,UltimatePainter.Red,16);
			UltimatePainter.LauncherModel(model);
		}
		else UltimatePainter.RifleModel(model,owner.Arsenal.Flash/.07f);
		// Recoil shift: a Flash of .07 moves the grip .056 back along aim.
		Vector2 grip=p.Grip-p.Aim*(owner.Arsenal.Flash*.8f);
		mesh.Append(model,grip.x,grip.y,p.Aim.x*p.Scale,p.Aim.y*p.Scale,p.Up.x*p.Scale,p.Up.y*p.Scale);
		mesh.Disc(p.Grip.x,p.Grip.y-.05f*p.Scale,.075f*p.Scale,.075f*p.Scale,UltimatePainter.Cream,20);
		UltimatePainter.MuzzleFan(mesh,p.Muzzle.x,p.Muzzle.y,p.Aim.x,p.Aim.y,Mathf.Clamp01(owner.Arsenal.Flash/.07f));
		// Ammo bar: the rifle has 30 cells over 1.35 (dx .045, each drawn .027 wide), the rocket 3
		// over .5. Filled cells are cream, spent ones smoke, and the row stays horizontal whatever
		// the aim.
		int cells=owner.Arsenal.Rocket?3:30;float width=owner.Arsenal.Rocket?.5f:1.35f,dx=width/cells;
		for(int i=0;i<cells;i++)mesh.Rect(p.Grip.x+p.Up.x*.66f*p.Scale+i*dx-width*.5f,p.Grip.y+p.Up.y*.66f*p.Scale,
			dx*.6f,.075f,i<owner.Arsenal.Ammo?UltimatePainter.Cream:UltimatePainter.Smoke);
		foreach(var v in mesh.Vertices)vh.AddVert(new(v.X,v.Y),new Color(v.Color.R,v.Color.G,v.Color.B,v.Color.A),Vector2.zero);
		for(int i=0;i<mesh.Indices.Count;i+=3)vh.AddTriangle(mesh.Indices[i],mesh.Indices[i+1],mesh.Indices[i+2]);
	}
}

internal static class StaticMaterial
{
	internal static bool PhysicsProp(Collider2D c)=>c.GetComponentInParent<NetworkPhysicsObject>()!=null||
		(c.attachedRigidbody!=null&&c.attachedRigidbody.bodyType==RigidbodyType2D.Dynamic);
	internal static bool Surface(Collider2D c)=>c!=null&&c.enabled&&!c.isTrigger&&WorldFreeze.Character(c)==null&&
		c.GetComponentInParent<ProjectileHit>()==null&&c.GetComponentInParent<RocketHull>()==null;
	internal static bool Inside(Vector2 p)=>Physics2D.OverlapPointAll(p).Any(Surface);
	internal static bool Solid(Collider2D c)=>c!=null&&c.enabled&&!c.isTrigger&&
		c.GetComponentInParent<CharacterData>()==null&&c.GetComponentInParent<Holdable>()==null&&
		c.GetComponentInParent<ProjectileHit>()==null&&!PhysicsProp(c);
	private static float Cross(Vector2 a,Vector2 b)=>a.x*b.y-a.y*b.x;
	/// <summary>
	/// Returns the distance ranges along the ray that lie inside c. Boundary crossings plus 0 and
	/// distance are sorted, and each gap counts as a span when its midpoint overlaps c.
	/// </summary>
	internal static List<ArsenalRules.MaterialSpan> Spans(Collider2D c,Vector2 from,Vector2 direction,float distance)
	{
		List<float> hits=[0,distance];
		if(c is PolygonCollider2D p)for(int i=0;i<p.pathCount;i++)
		{
			Vector2[] q=p.GetPath(i);
			for(int j=0;j<q.Length;j++)
			{
				Vector2 a=p.transform.TransformPoint(q[j]+p.offset),b=(Vector2)p.transform.TransformPoint(q[(j+1)%q.Length]+p.offset)-a;
				float den=Cross(direction,b);if(Mathf.Abs(den)<1e-6f)continue;
				// t is measured in multiples of direction and u is the fraction along the edge; a
				// hit needs t inside (0, distance) and u inside [0,1].
				float t=Cross(a-from,b)/den,u=Cross(a-from,direction)/den;
				if(t>0&&t<distance&&u>=0&&u<=1)hits.Add(t);
			}
		}
		else
		{
			foreach(RaycastHit2D h in Physics2D.RaycastAll(from,direction,distance))if(h.collider==c)hits.Add(h.distance);
			// A forward cast reports only entry points, so a reverse cast from the far end adds
			// the exits.
			foreach(RaycastHit2D h in Physics2D.RaycastAll(from+direction*distance,-direction,distance))if(h.collider==c)hits.Add(distance-h.distance);
		}
		// Distinct drops duplicate crossings, so no zero-length gap is tested.
		hits=hits.OrderBy(x=>x).Distinct().ToList();
		List<ArsenalRules.MaterialSpan> spans=[];
		for(int i=0;i<hits.Count-1;i++)if(c.OverlapPoint(from+direction*((hits[i]+hits[i+1])*.5f)))spans.Add(new(hits[i],hits[i+1]));
		// Edge colliders have no area for OverlapPoint, so each hit becomes a .025-long span,
		// clamped to distance.
		if(c is EdgeCollider2D)foreach(RaycastHit2D h in Physics2D.RaycastAll(from,direction,distance))
			if(h.collider==c)spans.Add(new(h.distance,Mathf.Min(distance,h.distance+.025f)));
		return spans;
	}
}
