/*
 * Builds rooftop and facade props, greenery, and character or robot agents for the city view, and
 * bakes the navigation mesh they walk on. Moving props register closures in _anim that receive
 * elapsed time t and frame delta dt, so each animation lives in a lambda that captures the
 * transforms it moves. Nature scatters trees by rejection sampling around rings, lots, paths,
 * spokes and _keepOut zones, and adds an obstacle box to _nav for each tree through NavBlock.
 * BuildNav bakes whatever _nav holds when it is called, so it should run after the obstacles have
 * been added.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine; using UnityEngine.AI;
namespace Ixmero {
public partial class CityScreen : MonoBehaviour {

  /// <summary>
  /// Creates a "Roof" child and fills it by kind, and any other kind, including null, falls to the
  /// default glowing orb. w sizes the media screen and the code fans.
  /// </summary>
  Transform Roof(string kind,float w,Color color,Transform parent) {
    var b=G(parent,"Roof");
    switch(kind) {
      case "media": {
        // The screen is repainted from the px buffer, and the y*128+x indexing assumes this
        // 128-pixel width.
        var tex=new Texture2D(128,72,TextureFormat.RGBA32,false); var px=new Color32[128*72];
        var bg=new Color32(58,15,54,255);var pink=new Color32(255,122,214,255);var white=new Color32(255,255,255,255);
        // t0 is captured by the closure below and holds the time of the last repaint.
        float t0=0; Mk(CityGeo.Cyl(0.08f,0.08f,0.9f,8),Mat(Dark),b,new Vector3(0,0.45f,0),null,null,true);
        var screen=G(b,"Screen");screen.localPosition=new Vector3(0,0.9f+w*0.24f,0);
        Box(new Vector3(w*0.82f,w*0.48f,0.14f),Mat(Dark),screen);
        var mat=Fade(Color.white,1,tex);Mk(CityGeo.Card(w*0.74f,w*0.4f),mat,screen,new Vector3(0,0,0.075f),null,null,false);
        // Zeroing the vertical difference turns the screen toward the camera only around the y
        // axis, so it never tilts.
        _anim.Add((t,dt)=>{var c=_cam.transform.position;var p=screen.position;screen.rotation=Quaternion.LookRotation(new Vector3(c.x-p.x,0,c.z-p.z));
          // Repaints at most once per 0.12 units of t rather than every frame.
          if(t-t0<0.12f) return;t0=t;
          for(int i=0;i<px.Length;i++)px[i]=bg;
          // Eight equalizer bars, each 12 to 56 pixels tall. Bar s starts at x=8+(int)(s*14.5), so
          // s=7 spans x 109 to 118, inside the 128-pixel width.
          for(int s=0;s<8;s++){int barH=(int)(Mathf.Abs(Mathf.Sin(t*2.3f+s*1.3f)*Mathf.Cos(t*1.1f+s))*44)+12;
            for(int x=8+(int)(s*14.5f);x<18+(int)(s*14.5f);x++)for(int y=6;y<6+barH&&y<72;y++)
              px[y*128+x]=(s%3==0?white:pink);}
          tex.SetPixels32(px);tex.Apply(false);});
        break;}
      case "code":
        // Lays out four fans in a 2x2 grid: i%2 and i/2 each give 0 or 1, so offsets are ±0.22w,
        // and i=3 gives (0.22w, 0.22w).
        for(int i=0;i<4;i++){var arm=G(b,"Fan");arm.localPosition=new Vector3((i%2-0.5f)*w*0.44f,0,(i/2-0.5f)*w*0.44f);
          Mk(CityGeo.Cyl(w*0.19f,w*0.19f,0.22f,20),Mat(Dark),arm,new Vector3(0,0.11f,0));
          Mk(CityGeo.Cyl(w*0.16f,w*0.16f,0.02f,20),Glow(color,1.6f),arm,new Vector3(0,0.2f,0),null,null,false);
          var blades=G(arm,"Blades");blades.localPosition=new Vector3(0,0.26f,0);
          for(int k=0;k<3;k++)Box(new Vector3(w*0.3f,0.04f,0.12f),Mat(White,0.4f),blades,Vector3.zero,new Vector3(0,k*60,0));
          // sp is declared inside the loop so each closure keeps its own speed, 7 to 10.
          float sp=7+i;_anim.Add((t,dt)=>blades.Rotate(0,dt*sp*Deg,0,Space.Self));}
        break;
      case "mail":
        Mk(CityGeo.Cyl(0.07f,0.09f,1.1f,8),Mat(Dark),b,new Vector3(0,0.55f,0));var dish=G(b,"Dish");
        dish.localPosition=new Vector3(0,1.2f,0);
        Mk(CityGeo.SpherePart(0.85f,20,6,0,6.2831855f,0,0.9f,true),Mat(White,0.4f,0,null,true),dish,Vector3.zero,null,new Vector3(-62,0,0));
        Ball(0.13f,Glow(color,3),dish,new Vector3(0,0.45f,0.55f));
        // During the first 0.7 of every 3.8 of t, the dish yaws through one full sine cycle of
        // amplitude 0.18, while its pitch always sweeps ±26 around -62.
        _anim.Add((t,dt)=>{float wobble=(t%3.8f)<0.7f?Mathf.Sin(t%3.8f/0.7f*Mathf.PI*2)*0.18f:0;
          dish.localRotation=Quaternion.Euler(-62+Mathf.Sin(t*0.35f)*26,wobble*Deg,0);});
        break;
      case "finance": {
        var gold=Mat(H(0xFFC23Du),0.7f,0.7f,H(0xB07000u)*0.25f);
        // Three stacked, tapering discs with radii 0.75, 0.67 and 0.59 at heights 0.08, 0.26 and
        // 0.44.
        for(int i=0;i<3;i++)Mk(CityGeo.Cyl(0.75f-i*0.08f,0.75f-i*0.08f,0.16f,24),gold,b,new Vector3(0,0.08f+i*0.18f,0));
        var coin=Mk(CityGeo.Cyl(0.45f,0.45f,0.09f,24),Glow(H(0xFFC23Du),1.8f),b,new Vector3(0,1.5f,0),null,new Vector3(90,0,0)).transform;
        _anim.Add((t,dt)=>{coin.localPosition=new Vector3(0,1.5f+Mathf.Sin(t*1.6f)*0.12f,0);coin.localRotation=Quaternion.Euler(Mathf.Cos(t*1.2f)*0.3f*Deg,t*1.4f*Deg,0);});
        break;}
      default: {
        Mk(CityGeo.Cyl(0.06f,0.06f,0.8f,8),Mat(Dark),b,new Vector3(0,0.4f,0));
        var orb=Ball(0.42f,Glow(color,2.2f),b,new Vector3(0,1.15f,0)).transform;
        _anim.Add((t,dt)=>{orb.localPosition=new Vector3(0,1.15f+Mathf.Sin(t*1.8f)*0.12f,0);orb.localRotation=Quaternion.Euler(0,t*Deg,0);});
        break;}
    }
    return b;
  }

  /// <summary>
  /// Places props just behind the rear face of box (back = max.z + 0.04). Only "media" and "code"
  /// get anything, and vis is the height that the code strips scale to.
  /// </summary>
  void Facade(string kind,Bounds box,Transform parent,Color color) {
    float back=box.max.z+0.04f, cx=box.center.x, w=box.size.x, vis=box.max.y-0.18f;
    if(kind=="media") {
      var cam=G(parent,"Camera");cam.localPosition=new Vector3(cx+w*0.4f,0,back+1.2f);cam.localRotation=Quaternion.Euler(0,0.5f*Deg,0);
      // Three tripod legs spaced 2.1 radians apart, each tilted outward along its own direction.
      for(int i=0;i<3;i++)Mk(CityGeo.Cyl(0.03f,0.03f,1.1f,6),Mat(Dark),cam,new Vector3(Mathf.Cos(i*2.1f)*0.2f,0.5f,Mathf.Sin(i*2.1f)*0.2f),null,
        new Vector3(Mathf.Sin(i*2.1f)*0.35f*Deg,0,-Mathf.Cos(i*2.1f)*0.35f*Deg));
      Box(new Vector3(0.35f,0.3f,0.5f),Mat(Dark),cam,new Vector3(0,1.15f,0));
      Mk(CityGeo.Cyl(0.1f,0.12f,0.25f,12),Mat(Dark),cam,new Vector3(0,1.15f,-0.35f),null,new Vector3(90,0,0));
      Ball(0.04f,Glow(H(0xFF3040u),4),cam,new Vector3(0.12f,1.33f,0.1f));
    } else if(kind=="code") {
      foreach(float s in new[]{-1f,1f}) {
        // One glowing strip on each side, inset 0.15 from the box edges.
        Box(new Vector3(0.08f,vis*0.8f,0.06f),Glow(color,2.4f),parent,new Vector3(cx+s*(w/2f-0.15f),vis*0.45f,back+0.03f),null,false);
      }
      // The cabinet sits left of centre at 36% of the width, with four glowing slots on its front.
      float bx=cx-w*0.36f;
      Box(new Vector3(0.6f,1.1f,0.5f),Mat(Dark),parent,new Vector3(bx,0.55f,back+0.8f));
      for(int i=0;i<4;i++)Box(new Vector3(0.4f,0.04f,0.02f),Glow(color,3),parent,new Vector3(bx,0.22f+i*0.22f,back+1.06f),null,false);
    }
  }

  // worker on the lot while the building rises
  void BuildUp(Transform rise,Transform lot,float plate) {
    // The worker is parented to the lot rather than to rise, so the scaling below does not squash
    // it.
    var w=Person("character-worker","interact-right",1.75f);w.t.SetParent(lot,false);
    w.t.localPosition=new Vector3(-plate/2+0.6f,0,plate/2+0.4f);w.t.localRotation=Quaternion.Euler(0,135,0);
    // t0=-1 marks the start time as unset until the first frame, and rise begins flattened to 2%
    // height.
    float t0=-1;rise.localScale=new Vector3(1,0.02f,1);
    _anim.Add((t,dt)=>{if(t0<0)t0=t;
      // Cubic ease-out over 2.6: at u=0.5 the height factor is 0.02+0.98*0.875=0.8775. The worker
      // is hidden once 5 has passed.
      float u=Mathf.Min(1,(t-t0)/2.6f);rise.localScale=new Vector3(1,0.02f+0.98f*(1-Mathf.Pow(1-u,3)),1);
      if(t-t0>5&&w.t!=null)w.t.gameObject.SetActive(false);});
  }

  /// <summary>
  /// Decorates the layout group of ring j with trees, a flower circle and rim rocks, using L's
  /// radius, ring count and spoke angles.
  /// </summary>
  void Nature(int j,Layout L) {
    Transform g=L.g;float R=L.R;int rings=L.rings;
    var mySlots=new List<(Slot s,Office o)>();
    // Collects only the offices whose slot belongs to j.
    for(int i=0;i<_offices.Count;i++){var s=SlotOf(i);if(s.j==j)mySlots.Add((s,_offices[i]));}
    int count=0;
    // Stops after Cap*(1+rings) trees or 5000 attempts, whichever comes first.
    for(int attempt=0;attempt<5000&&count<Cap+rings*Cap;attempt++){
      // The square root of the random value spreads the samples evenly by area over a disc of
      // radius R-3.2.
      float a=Rnd()*Mathf.PI*2, dist=Mathf.Sqrt(Rnd())*(R-3.2f);
      float x=Mathf.Cos(a)*dist, z=Mathf.Sin(a)*dist;
      if(dist<10f)continue;
      bool bad=false;
      // Rejects spots within 2.9 of any ring path radius.
      for(int rr=1;rr<=rings;rr++) if(Mathf.Abs(dist-PathR(rr))<2.9f){bad=true;break;}
      foreach(var m in mySlots) {
        if(bad)break;
        // Lot radius is 13.5 for size 4 and 9 otherwise, so the clearance is 11.325 or 7.95.
        float lotR=SizeOf(m.o.agents)==4?13.5f:9f;
        if(Mathf.Sqrt((x-m.s.lx)*(x-m.s.lx)+(z-m.s.lz)*(z-m.s.lz))<lotR*0.75f+1.2f)bad=true;
        // along projects the spot onto the slot's direction, and spots within 2.3 of the segment
        // from the origin to the slot at distance r are rejected.
        float along=x*Mathf.Cos(m.s.ang)+z*Mathf.Sin(m.s.ang);
        if(along>0&&along<m.s.r&&Vector2.Distance(new Vector2(x,z),new Vector2(Mathf.Cos(m.s.ang)*along,Mathf.Sin(m.s.ang)*along))<2.3f)bad=true;
      }
      foreach(float s in L.spokes) {
        // Rejects spots in front of a spoke's origin and within 2.8 of its line, measured
        // perpendicular to it.
        if(x*Mathf.Cos(s)+z*Mathf.Sin(s)>0&&Mathf.Abs(-x*Mathf.Sin(s)+z*Mathf.Cos(s))<2.8f)bad=true;
      }
      // Keep-out zones apply only when they belong to this same group.
      foreach(var (lot,center,radius) in _keepOut) {
        if(lot!=g)continue;
        if(Vector2.Distance(new Vector2(x,z),new Vector2(center.x,center.z))<radius)bad=true;
      }
      if(bad)continue;
      string trunk=Trees[_rng.Next(0,Trees.Length)];
      // Pines use base size 6.5 and other trees 5.6, each scaled by 0.75+Rnd()*0.5.
      Plant(trunk,(trunk.Contains("Pine")?6.5f:5.6f)*(0.75f+Rnd()*0.5f),x,z,Rnd()*6f,g);
      Bed(g,x+0.4f,z,2.1f+Rnd()*0.5f,count);
      // A 0.9 by 3 by 0.9 box centred 1.5 up makes the trunk an obstacle for agents.
      NavBlock(g,new Vector3(x,1.5f,z),new Vector3(0.9f,3f,0.9f),0);
      // Above 0.55 the tree gets a bush, between 0.30 and 0.55 a flower group, and otherwise
      // nothing.
      float r=Rnd();
      if(r>0.55f)Plant(Rnd()>0.5f?"nature/Bush_Common_Flowers":"nature/Bush_Common",0.9f+Rnd()*0.4f,x+1.4f,z+0.5f,Rnd()*6f,g);
      else if(r>0.30f)Plant(Rnd()>0.5f?"nature/Flower_3_Group":"nature/Flower_4_Group",0.5f,x+1.1f,z-0.6f,Rnd()*6f,g);
      count++;
    }
    for(int i=0;i<28;i++) {
      // 28 flower groups on a circle of radius 8.8. Angles near a slot direction are skipped, and
      // for j==0 so is the angle near 45°.
      float a=((float)i/28)*Mathf.PI*2+0.05f;float r=8.8f;
      if(mySlots.Exists(m=>Mathf.Abs(Mathf.DeltaAngle(m.s.ang*Deg,a*Deg))<9.167325f))continue;
      if(j==0&&Mathf.Abs(Mathf.DeltaAngle(45f,a*Deg))<9.167325f) continue;
      Plant(i%3!=0?"nature/Flower_3_Group":"nature/Flower_4_Group",0.45f,Mathf.Cos(a)*r,Mathf.Sin(a)*r,a,g);
    }
    for(int i=0;i<14;i++) {
      // Rocks go between R-2.7 and R-1.2 from the centre, skipping angles close to any spoke.
      float a=Rnd()*Mathf.PI*2, rr=R-1.2f-Rnd()*1.5f;
      if(L.spokes.Any(s=>Mathf.Abs(Mathf.DeltaAngle(s*Deg,a*Deg))<5.729578f))continue;
      Plant(Rnd()>0.5f?"nature/Rock_Medium_1":"nature/Rock_Medium_2",0.6f+Rnd()*0.8f,Mathf.Cos(a)*rr,Mathf.Sin(a)*rr,Rnd()*6f,g);
    }
  }

  // --- agents ---
  // cross-fade unless the clip is already playing
  static void Play(Animation an,string clip) { if(an==null||an[clip]==null||an.IsPlaying(clip))return; an.CrossFade(clip,0.2f); }

  (Transform t,Animation an) Person(string name,string anim,float height) {
    var go=Object.Instantiate(Prefab("chars/"+name));go.transform.position=Vector3.zero;go.transform.rotation=Quaternion.identity;
    // Scales the model uniformly so its measured height equals height, and Max stops a division by
    // zero on empty bounds.
    var b=Measure(go);go.transform.localScale*=height/Mathf.Max(0.01f,b.size.y);
    var an=go.GetComponentInChildren<Animation>();
    // Every clip loops, and the start clip gets a random offset so neighbouring people do not move
    // in sync.
    if(an!=null){foreach(AnimationState st in an)st.wrapMode=WrapMode.Loop;Play(an,anim);if(an[anim]!=null)an[anim].time=Rnd()*2;}
    return (go.transform,an);
  }

  (Transform root,Animation an) Agent(string kind,string state,string carry) {
    // Kinds with no Look entry become procedural robots, which have a null Animation.
    string[] looks;if(!Look.TryGetValue(kind,out looks))return (Robot(state,carry),null);
    var p=Person(looks[_rng.Next(0,looks.Length)],state=="wait"?"emote-yes":"idle",1.75f);
    float u=1f/p.t.localScale.x; // undo the person-fit scale so carries stay hand-sized
    if(carry!=null) {
      // Positions are multiplied by u so carried items land at the same world offset whatever the
      // fit scale.
      var m=carry=="letter"?Box(new Vector3(0.36f,0.25f,0.04f),Mat(Color.white),p.t,new Vector3(0,0.85f*u,0.32f*u)):
        Box(new Vector3(0.32f,0.26f,0.28f),Mat(H(0xE8A35Au),0.1f),p.t,new Vector3(0,0.85f*u,0.32f*u));
      m.transform.localScale*=u*1.1f;
    }
    if(state=="wait") Ball(0.14f*u,Glow(H(0xFF8A2Au),3.5f),p.t,new Vector3(0,2.05f*u,0));
    return p;
  }

  /// <summary>
  /// Built from primitives with no parent. Eyes glow cyan for "work" and orange for "wait" and are
  /// plain grey otherwise, and the antenna tip matches the eyes except in "idle".
  /// </summary>
  Transform Robot(string state,string carry) {
    var r=G(null,"Robot");
    var eye=state=="work"?Glow(H(0x46E0FFu),3):state=="wait"?Glow(H(0xFF8A2Au),3.5f):Mat(H(0x9AA3ADu));
    Mk(CityGeo.Cyl(0.2f,0.22f,0.14f,14),Mat(Dark),r,new Vector3(0,0.1f,0)); // skirt
    Mk(CityGeo.Capsule,Mat(White,0.55f),r,new Vector3(0,0.52f,0),new Vector3(0.52f,0.4f,0.52f));
    Mk(CityGeo.Sphere,Mat(White,0.55f),r,new Vector3(0,1.08f,0),new Vector3(0.72f,0.55f,0.64f));
    Mk(CityGeo.SpherePart(0.26f,16,6,-0.9f,1.8f,0.95f,0.9f,false),Mat(Dark,0.6f),r,new Vector3(0,1.08f,0.08f),new Vector3(1.1f,0.9f,1.15f),null,false);
    Ball(0.055f,eye,r,new Vector3(-0.1f,1.1f,0.34f));Ball(0.055f,eye,r,new Vector3(0.1f,1.1f,0.34f));
    Mk(CityGeo.Cyl(0.02f,0.02f,0.22f,6),Mat(White,0.55f),r,new Vector3(0,1.43f,0));
    Ball(0.06f,state=="idle"?Mat(White,0.55f):eye,r,new Vector3(0,1.56f,0));
    if(carry=="letter")Box(new Vector3(0.36f,0.25f,0.04f),Mat(Color.white),r,new Vector3(0,0.62f,0.32f));
    else if(carry=="box")Box(new Vector3(0.32f,0.26f,0.28f),Mat(H(0xE8A35Au),0.1f),r,new Vector3(0,0.62f,0.32f));
    r.localScale=Vector3.one*1.15f;
    return r;
  }

  // --- NavMesh ---
  void BuildNav() {
    // Removes the previous instance and data before rebuilding, so only one baked mesh stays
    // registered.
    if(_navInst.valid)_navInst.Remove();
    Kill(_navData);
    var s=NavMesh.GetSettingsByID(0);
    s.agentRadius=0.35f;s.agentHeight=1.8f;s.agentClimb=0.35f;s.agentSlope=30;s.overrideVoxelSize=true;s.voxelSize=0.15f;
    // A square region reaching 10 past the view radius on each side and 30 tall.
    var bounds=new Bounds(_viewC,new Vector3(_viewR*2+20f,30,_viewR*2+20f));
    var data=NavMeshBuilder.BuildNavMeshData(s,_nav,bounds,Vector3.zero,Quaternion.identity);
    if(data!=null)_navInst=NavMesh.AddNavMeshData(_navData=data);
  }
  void NavBlock(Transform t,Vector3 localPos,Vector3 size,float yawDeg = 0) {
    // Obstacles are expressed relative to _content, because WorldMatrix stops at it.
    var m=WorldMatrix(t)*Matrix4x4.TRS(localPos,Quaternion.Euler(0,yawDeg,0),Vector3.one);
    _nav.Add(new NavMeshBuildSource{shape=NavMeshBuildSourceShape.Box,size=size,transform=m,area=1}); // area 1 = non-walkable
  }
  Matrix4x4 WorldMatrix(Transform t) {
    // Multiplies local transforms from t upward, excluding _content, or up to the scene root if
    // _content is not an ancestor of t.
    var m=Matrix4x4.identity; for(Transform c=t;c!=null&&c!=_content;c=c.parent) m=Matrix4x4.TRS(c.localPosition,c.localRotation,c.localScale)*m;
    return m;
  }
}}
