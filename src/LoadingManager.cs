/*
 * Shows a loading bar while a scene loads in the background, holding activation until
 * maximumLoadingTime has passed. Load restarts the loading coroutine; loading a level or finishing
 * the coroutine hides the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

public class LoadingManager : Singleton<LoadingManager>
{
    [SerializeField] private Slider loadingBar;
    [SerializeField] float maximumLoadingTime, loadingTime;
    private void Start()
    {
        loadingBar.minValue = loadingBar.value = 0.0f;
        // With activation held back, Unity reports load progress only up to 0.9, so the bar's
        // range matches that.
        loadingBar.maxValue = 0.9f;
    }
    void OnLevelWasLoaded(int level)
    {
        StopAllCoroutines();
        gameObject.SetActive(false);
    }
    public void Load(string name)
    {
        gameObject.SetActive(true);
        StopAllCoroutines();
        StartCoroutine(LoadScene(name));
    }
    private IEnumerator LoadScene(string sceneToLoad)
    {
        this.loadingTime = 0.0f;
        // Waiting one frame lets the newly activated loading screen draw before the load begins.
        yield return null;
        AsyncOperation operation = SceneManager.LoadSceneAsync(sceneToLoad);
        operation.allowSceneActivation = false;
        // isDone stays false until activation is allowed, so the loop always runs until
        // loadingTime passes maximumLoadingTime.
        while (!operation.isDone)
        {
            if (loadingTime > maximumLoadingTime)
                operation.allowSceneActivation = true;
            else
            {
                // Unscaled time keeps the timer running when timeScale is 0.
                this.loadingTime += Time.unscaledDeltaTime;
                if (loadingBar)
                    loadingBar.value = Utils.Rescale(old_min: 0.0f, old_max: maximumLoadingTime, new_min: loadingBar.minValue, new_max: loadingBar.maxValue, old_value: this.loadingTime);
            }
            yield return null;
        }
        gameObject.SetActive(false);
    }
}
