// Stand-in for the Unity player: the scene file (the plainest scene the scripts run in, no art).
using UnityEngine;

public static class Scene
{
    // Objects are made in an order where each Awake finds what it looks up; Start runs on the first frame.
    public static void Build()
    {
        GUISkin menu = Skin(30, "Header Event Medium", "Location Event Medium");
        // ComboBox and DatePicker place their list a row of this style below the button's top: a row as tall as the button.
        menu.customStyles[24].fontSize = 50;

        GameObject main = Obj("Main Camera", null);
        main.AddComponent<Camera>();
        main.AddComponent<ScreenInput>();
        main.AddComponent<TouchControl>();
        main.AddComponent<CameraControl>();
        main.AddComponent<Skybox>();
        main.AddComponent<SkyboxUtil>();
        GameObject water = Obj("Water Camera", main);
        water.AddComponent<Camera>();
        water.AddComponent<WaterCamera>();
        GameObject gui = Obj("GUI Camera", null);
        gui.AddComponent<Camera>();
        gui.AddComponent<GUIBackground>().m_Skin = menu;

        Mesh(Obj("Water", null)).gameObject.AddComponent<WaterscriptSimple>();
        Obj("Sun", null).AddComponent<Light>();
        Obj("Rain Camera", null).AddComponent<Camera>();
        GameObject rain = Obj("RainDrops", null);
        rain.AddComponent<AudioSource>().loop = true;
        Mesh(rain);
        for (int i = 1; i <= 3; i++)
        {
            Mesh(Obj("Drop" + i, rain));
        }
        rain.AddComponent<RainEffect>();
        GameObject wind = Obj("WindArrows", null);
        for (int i = 0; i < 4; i++)
        {
            Mesh(Obj("Arrow_Wind", wind));
        }
        wind.AddComponent<Script_Flowing_Wind>();
        Mesh(Obj("WindPlane", null));
        Obj("Kompass", null);
        GameObject waves = Obj("WATER", null);
        Mesh(Obj("Tile", Obj("WaterObject", waves)));
        Mesh(Obj("Tile", Obj("Water_Object", waves)));
        waves.AddComponent<WaveDisplacement>();
        waves.AddComponent<Waterscript>();
        GameObject sky = Obj("Skybox Camera", null);
        sky.AddComponent<Camera>();
        sky.AddComponent<Skybox>();

        GameObject tracker = Obj("Tracker", null);
        GameObject boats = Obj("Boats", tracker);
        Obj("FreeTarget", boats);
        Obj("Top_3", boats);
        GameObject course = Obj("CourseBoats", tracker);
        foreach (string name in new[] { "Mark_ID1", "Mark_ID2", "DistanceTXT" })
        {
            Mesh(Obj(name, course)).gameObject.AddComponent<TextMesh>();
        }
        GameObject texturing = Obj("Texturing", null);
        GameObject flagCam = Obj("TexRaceFlag", texturing);
        flagCam.AddComponent<Camera>().targetTexture = new RenderTexture(256, 256, 24, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { name = "RaceFlag" };
        Mesh(Obj("Plane001", Obj("Flag", flagCam)));
        Obj("TexCamLabel", texturing).AddComponent<Camera>();

        GameObject sound = Obj("Sound", null);
        sound.AddComponent<Sound_Ambient>();
        foreach (string name in new[] { "SeaGull", "Waves", "WindSound" })
        {
            Obj(name, sound).AddComponent<AudioSource>().loop = true;
        }
        Sound(Obj("Click", sound), 0.2f);
        GameObject horns = Obj("Horns", null);
        horns.AddComponent<HornSignals>();
        Sound(Obj("Horn_Short", horns), 2f);
        Sound(Obj("Horn_Long", horns), 4f);

        GameObject data = Obj("Data", null);
        data.AddComponent<NodeConfig>();
        data.AddComponent<NodeCommunicator>();
        data.AddComponent<GlobalData>();
        data.AddComponent<EventData>();
        data.AddComponent<RaceData>();
        data.AddComponent<NetworkUtil>();

        GameObject menuObj = Obj("GUI", null);
        menuObj.AddComponent<MainGUI>().m_GUISkin_Menu = menu;
        menuObj.AddComponent<Timeline>().m_GUISkin_Menu = menu;
        menuObj.AddComponent<CompetitorList>().m_Skin_Menu = Skin(12);
        menuObj.AddComponent<FlagGUI>();
    }

    static GameObject Obj(string name, GameObject parent)
    {
        GameObject go = new GameObject(name);
        if (parent != null)
        {
            go.transform.parent = parent.transform;
        }
        return go;
    }

    static Renderer Mesh(GameObject go)
    {
        Renderer r = go.AddComponent<Renderer>();
        r.material = new Material(go.name);
        return r;
    }

    // A one-shot sound: a blank placeholder clip of the given length in seconds.
    static void Sound(GameObject go, float length)
    {
        go.AddComponent<AudioSource>().clip = new AudioClip { length = length };
    }

    // A blank skin with n custom styles; the first names go to styles 6, 7, ... (MainGUI measures text by those names).
    static GUISkin Skin(int n, params string[] names)
    {
        // The skin holds no fonts or textures, only style names and sizes. Lookups by name
        // succeed, and text sizes come from the stub's estimates, not from a font.
        GUISkin skin = new GUISkin();
        GUIStyle[] styles = new GUIStyle[n];
        for (int i = 0; i < n; i++)
        {
            styles[i] = new GUIStyle();
            styles[i].name = i >= 6 && i - 6 < names.Length ? names[i - 6] : "Custom" + i;
        }
        skin.customStyles = styles;
        return skin;
    }
}
