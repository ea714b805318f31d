// Placeholder for the in-core point-cloud shader (the real art is not part of this checkout): declares the
// properties its appearance sets, and draws the points in their vertex colours.
Shader "Dalnedex/SimplePointCloud"
{
    Properties
    {
        _Appearance ("Appearance", Int) = 6
        _Colors ("Colors", Int) = 1
        _SplatSize ("Splat Size", Float) = 0.5
        _PostProcess ("Post Process", Int) = 0
    }
    SubShader
    {
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"
            struct v2f { float4 pos : SV_POSITION; fixed4 color : COLOR; };
            v2f vert(appdata_full v) { v2f o; o.pos = UnityObjectToClipPos(v.vertex); o.color = v.color; return o; }
            fixed4 frag(v2f i) : SV_Target { return i.color; }
            ENDCG
        }
    }
}
