// Shadow effect for ShadowRenderer's GPU path. Rebuild with
//   ../shared/mgfxc src/assets/shaders/ShadowEffect.fx src/assets/shaders/ShadowEffect.mgfxo
// GradientShadow and SimpleShadow draw the queued shadows, each flipped vertically. The vertex
// colour is data, not a tint: R = the source's top V, G = its bottom V, B = the sprite's height in
// pixels / 512. HorizontalBlur and VerticalBlur blur a whole render target along one axis.

float4x4 MatrixTransform;
float4 ShadowColor;
float GradientStart;
float GradientEnd;
float BlurAmount;
float ShearX;            // degrees
float ShadowLengthScale;
float2 TexelSize;

sampler TextureSampler : register(s0);

struct VSInput
{
    float4 Position : POSITION0;
    float4 Color : COLOR0;
    float2 TexCoord : TEXCOORD0;
};

struct VSOutput
{
    float4 Position : POSITION0;
    float4 Color : COLOR0;
    float2 TexCoord : TEXCOORD0;
};

// Stretches the shadow away from its base by ShadowLengthScale and shears it sideways by tan(ShearX).
// Color.a carries how far along the shadow the vertex lies: 0 at the base, 1 at the tip.
VSOutput ShadowVS(VSInput input)
{
    VSOutput output;
    float along = saturate((input.TexCoord.y - input.Color.g) / (input.Color.r - input.Color.g));
    float distance = along * input.Color.b * 512.0 * ShadowLengthScale;
    float4 position = input.Position;
    position.y += distance - along * input.Color.b * 512.0;
    position.x += distance * tan(radians(ShearX));
    output.Position = mul(position, MatrixTransform);
    output.Color = float4(0, 0, 0, along);
    output.TexCoord = input.TexCoord;
    return output;
}

VSOutput PlainVS(VSInput input)
{
    VSOutput output;
    output.Position = mul(input.Position, MatrixTransform);
    output.Color = input.Color;
    output.TexCoord = input.TexCoord;
    return output;
}

float4 GradientShadowPS(VSOutput input) : COLOR0
{
    return ShadowColor * tex2D(TextureSampler, input.TexCoord).a * lerp(GradientStart, GradientEnd, input.Color.a);
}

float4 SimpleShadowPS(VSOutput input) : COLOR0
{
    return ShadowColor * tex2D(TextureSampler, input.TexCoord).a;
}

// A 9-tap Gaussian along one axis, taps TexelSize * BlurAmount apart.
float4 Blur(float2 uv, float2 step)
{
    float weights[5] = { 0.2270270, 0.1945946, 0.1216216, 0.0540540, 0.0162162 };
    float4 sum = tex2D(TextureSampler, uv) * weights[0];
    for (int i = 1; i < 5; i++)
    {
        sum += tex2D(TextureSampler, uv + step * i) * weights[i];
        sum += tex2D(TextureSampler, uv - step * i) * weights[i];
    }
    return sum;
}

float4 HorizontalBlurPS(VSOutput input) : COLOR0
{
    return Blur(input.TexCoord, float2(TexelSize.x * BlurAmount, 0));
}

float4 VerticalBlurPS(VSOutput input) : COLOR0
{
    return Blur(input.TexCoord, float2(0, TexelSize.y * BlurAmount));
}

technique GradientShadow
{
    pass P0
    {
        VertexShader = compile vs_3_0 ShadowVS();
        PixelShader = compile ps_3_0 GradientShadowPS();
    }
}

technique SimpleShadow
{
    pass P0
    {
        VertexShader = compile vs_3_0 ShadowVS();
        PixelShader = compile ps_3_0 SimpleShadowPS();
    }
}

technique HorizontalBlur
{
    pass P0
    {
        VertexShader = compile vs_3_0 PlainVS();
        PixelShader = compile ps_3_0 HorizontalBlurPS();
    }
}

technique VerticalBlur
{
    pass P0
    {
        VertexShader = compile vs_3_0 PlainVS();
        PixelShader = compile ps_3_0 VerticalBlurPS();
    }
}
