/*
 * Runs when the main scene starts: it resets the camera and UI to the lobby state, hides the
 * loader and starts the main music, tracing each step. The message display and the delayed
 * StartLate call happen only on the first start, guarded by app.started.
 */
using System.Collections.Generic;
using UnityEngine;

public class game_main : MonoBehaviour {
	void Start() {

		app.ui.loader.trace("scene_main Start");

		app.instance.GameCamera.ResetCameraToLobby();

		app.ui.loader.trace("scene_main Start A");

		app.ui.SetLevel(null);

		app.ui.loader.trace("scene_main Start B");

		app.ui.TurnDescription.text = "SONS OF WARFARE";

		app.ui.loader.trace("scene_main Start C");

		app.ui.loader.Hide();
		
		app.audioManager.play_main();

		if (app.started)
			return;

		app.started = true;

		app.ui.message.AutoShow();

		Invoke("StartLate", 1);
	}
	
	/// <summary>
	/// Renders the model string assigned last through app.screenshot, then uploads the bytes as a
	/// form file through app.call.
	/// </summary>
	void TempScreenShoot() {
		string model = "Soldier_HeadUnequipped_black_BodyUnequipped_blue_none_none";
		model = app.hero.GetHero()["model"].ToString();
		model = "APC4x4_green";

		byte[] image = app.screenshot.entity_hero(model, 4096);

		var form = new WWWForm();

		Dictionary<string, string> call = new Dictionary<string, string>();

		call.Add("action", "admin.uploadTempImage");

		form.AddBinaryData("image", image, "TempScreenShoot_" + model + ".png", "text/plain");

		app.call(call, null, form);
	}

	void StartLate() {

	}
}
